using System;
using System.Collections.Generic;
using System.Globalization;
using GLib.Device;
using GLib.IO;

/// <summary>
/// Plumbing of the driver tests: fake instruments on the serial pair, the drivers under test
/// (disconnected at the end) and the errors they report through CommExceptionEvent.
/// </summary>
public abstract class DeviceTests : IDisposable
{
    protected const string Idn = "Product Name:OPM-X1\r\nSN:A123456\r\nBT Name:OPM_BT\r\nBT MAC:00:11:22:33:44:55\r\n";

    protected readonly List<Exception> errors = new();
    private readonly List<FakeSerialDevice> fakes = new();
    private readonly List<AbstrDev> devices = new();

    protected static SerialConnection Serial() => new(new SerialConnectParam(FakeSerialDevice.PortName, 9600, 0));

    protected FakeSerialDevice Fake(Func<string, string> answer) => Keep(new FakeSerialDevice(answer));

    protected FakeSerialDevice Fake(Func<byte[], byte[]> answer) => Keep(new FakeSerialDevice(answer));

    private FakeSerialDevice Keep(FakeSerialDevice fake)
    {
        fakes.Add(fake);
        return fake;
    }

    protected T Open<T>(T device) where T : AbstrDev
    {
        devices.Add(device);
        device.CommExceptionEvent += (s, e) => errors.Add(e.Exception);
        device.Connect();
        return device;
    }

    /// <summary>Runs a step under a culture that writes decimals with a comma.</summary>
    protected static T InGerman<T>(Func<T> step)
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            return step();
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    public void Dispose()
    {
        devices.ForEach(d => d.DisConnect());
        fakes.ForEach(f => f.Dispose());
    }
}
