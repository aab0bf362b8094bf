using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

/// <summary>
/// A fake instrument for the serial tests: Debian's socat makes a pseudo-terminal pair linked as
/// <see cref="PortName"/> (for the driver) and a far end held here, in the working folder. Each
/// request (the bytes that arrive before a short quiet gap) is recorded and answered by a function
/// of it; a null answer sends nothing.
/// </summary>
public sealed class FakeSerialDevice : IDisposable
{
    public const string PortName = "COM7";
    private const string FarName = "COM8";

    private readonly Process socat;
    private readonly SerialPort far;
    private readonly Thread reader;
    private readonly Func<byte[], byte[]> answer;
    private volatile bool stopping;

    public List<byte[]> Requests { get; } = new();

    public FakeSerialDevice(Func<byte[], byte[]> answer)
    {
        this.answer = answer;
        foreach (var link in new[] { PortName, FarName })
            File.Delete(link);
        socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={PortName} pty,raw,echo=0,link={FarName}")
        {
            WorkingDirectory = Environment.CurrentDirectory,
        });
        var deadline = DateTime.Now.AddSeconds(5);
        while (!(File.Exists(PortName) && File.Exists(FarName)))
        {
            if (DateTime.Now > deadline)
                throw new TimeoutException("socat made no pseudo-terminal pair");
            Thread.Sleep(20);
        }

        far = new SerialPort(FarName, 9600) { ReadTimeout = 40 };
        far.Open();
        reader = new Thread(Serve) { IsBackground = true };
        reader.Start();
    }

    /// <summary>Answers in text: the request decoded as UTF-8, the answer encoded the same way.</summary>
    public FakeSerialDevice(Func<string, string> answer)
        : this(request => answer(Encoding.UTF8.GetString(request)) is string reply ? Encoding.UTF8.GetBytes(reply) : null)
    {
    }

    public List<string> Texts => Requests.Select(r => Encoding.UTF8.GetString(r)).ToList();

    /// <summary>Sends bytes unasked, e.g. the first piece of a reply split in two.</summary>
    public void Write(string text) => far.Write(text);

    private void Serve()
    {
        var buffer = new byte[1024];
        var pending = new List<byte>();
        while (!stopping)
        {
            try
            {
                int n = far.Read(buffer, 0, buffer.Length);
                pending.AddRange(buffer.Take(n));
            }
            catch (TimeoutException)
            {
                if (pending.Count == 0)
                    continue;
                var request = pending.ToArray();
                pending.Clear();
                lock (Requests)
                    Requests.Add(request);
                var reply = answer(request);
                if (reply != null)
                    far.Write(reply, 0, reply.Length);
            }
            catch (Exception) when (stopping)
            {
            }
        }
    }

    public void Dispose()
    {
        stopping = true;
        reader.Join();
        far.Close();
        socat.Kill();
        socat.WaitForExit();
        foreach (var link in new[] { PortName, FarName })
            File.Delete(link);
    }
}
