// Stand-in for the handheld power meter (a device: not rebuilt here). It opens the given COM port,
// the far end of a socat pseudo-terminal pair, and answers the commands GLib's example sends
// ("*idn", "get history", "get history[N]") from a records file, one record a line:
// wavelength, power, reference, unit code, frequency. Replies take the forms ProtProd_AbOPM's
// parsers read; anything else is answered "error".
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: FakeMeter COMn records.csv");
    return 2;
}

var records = File.ReadAllLines(args[1])
    .Where(line => line.Trim().Length > 0)
    .Select(line => line.Split(',').Select(field => field.Trim()).ToArray())
    .ToList();

using var port = new SerialPort(args[0], 9600) { NewLine = "\n" };
port.Open();
Console.WriteLine($"Fake meter on {args[0]} with {records.Count} records");

while (true)
{
    string request = port.ReadLine();
    var index = Regex.Match(request, @"^get history\[(\d+)\]$");
    string reply;
    if (request == "*idn")
        reply = "Product Name:OPM-FAKE\r\nSN:FAKE0001\r\nBT Name:FAKE_BT\r\nBT MAC:00:00:00:00:00:01\r\n";
    else if (request == "get history")
        reply = records.Count + "\r\n";
    else if (index.Success && int.Parse(index.Groups[1].Value) is int n && n >= 1 && n <= records.Count)
        reply = $"{records[n - 1][0]}nm\r\n" + string.Join("\r\n", records[n - 1].Skip(1)) + "\r\n";
    else
        reply = "error\r\n";
    port.Write(reply);
}
