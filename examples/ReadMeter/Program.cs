// GLib's example: reads a handheld power meter's identity and stored records, opening it the way
// Meter Data Manager does (Prod_OPM_Gen on a SerialConnection at 9600 baud).
using System;
using System.Linq;
using System.Threading;
using GLib.Device;
using GLib.IO;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: ReadMeter COMn");
    return 2;
}

var meter = new Prod_OPM_Gen(new SerialConnection(new SerialConnectParam(args[0], 9600, 0)));
var identified = new ManualResetEventSlim();
meter.IdentifyEvent += (sender, e) => identified.Set();
meter.CommExceptionEvent += (sender, e) => Console.Error.WriteLine("error: " + e.Exception.Message);

if (!meter.Connect() || !identified.Wait(TimeSpan.FromSeconds(5)))
{
    Console.Error.WriteLine($"No meter identified on {args[0]}.");
    meter.DisConnect();
    return 1;
}

Console.WriteLine($"SN: {meter.GetSN()}");
Console.WriteLine($"Product name: {meter.GetProductName()}");
int count = meter.GetHistoryCount() ?? 0;
Console.WriteLine($"Stored records: {count}");
for (int i = 1; i <= count; i++)
{
    // Wavelength, power, reference (dBm), unit code (0 mW, 1 dB, 2 dBm), frequency (Hz).
    var fields = meter.GetHistory(i)?.ToList();
    Console.WriteLine(fields == null
        ? $"{i}: no answer"
        : $"{i}: {fields[0]}  power {fields[1]}  ref {fields[2]}  unit {fields[3]}  frequency {fields[4]}");
}

meter.DisConnect();
return 0;
