/*
 * Exercises the general meter driver over the serial pair against a text-protocol fake that keeps
 * its current wavelength and answers stored history records. Connect subscribes to connect events
 * before opening, so connectEvents captures every connect and disconnect. The tests cover
 * identification on open, history upload into Records, wiping, identity reads and power reads with
 * wavelength caching. They also cover calibration sequences, settings writes, and replies split
 * across reads followed by a disconnect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using GLib.Device;
using GLib.IO;
using Xunit;
using Record = Meter_Data_Manager.ViewModel.Record;

/// <summary>
/// Prod_OPM_Gen on a SerialConnection, made as Meter Data Manager makes it, against a fake meter.
/// </summary>
public class SerialMeterTests : DeviceTests
{
    /// <summary>
    /// Each record is wavelength, power, reference, unit code and frequency, the order Record.Parse
    /// reads them in.
    /// </summary>
    private static readonly string[][] History =
    {
        new[] { "1310nm", "-12.34", "-3.20", "2", "0" },
        new[] { "1550nm", "0.0005", "-3.20", "0", "270" },
        new[] { "850nm", "-1.50", "-10.00", "1", "1000" },
    };

    private readonly List<bool> connectEvents = new();
    /// <summary>
    /// The fake meter's current wavelength: set wavelength changes it and get wavelength reports
    /// it.
    /// </summary>
    private string wavelength = "1310";

    /// <summary>The fake meter: replies as ProtProd_AbOPM's parsers read them.</summary>
    private string Meter(string request)
    {
        var set = Regex.Match(request, @"^set wavelength\[(\d+)nm\]\n$");
        if (set.Success)
        {
            // Remember the new wavelength and echo it back.
            wavelength = set.Groups[1].Value;
            return wavelength + "nm\r\n";
        }
        var record = Regex.Match(request, @"^get history\[(\d+)\]\n$");
        // Record numbers are 1-based.
        if (record.Success)
            return string.Join("\r\n", History[int.Parse(record.Groups[1].Value) - 1]) + "\r\n";
        var level = Regex.Match(request, @"^cal level\[(\d)\]\n$");
        if (level.Success)
            return level.Groups[1].Value + "\r\n";
        switch (request)
        {
            case "*idn\n": return Idn;
            case "*ver\n": return "SoftVer:V1.2.3\r\nHardVer:H2\r\n";
            case "get history\n": return History.Length + "\r\n";
            case "get wavelength\n": return wavelength + "nm\r\n";
            case "get power\n": return "-12.34dBm\r\n";
            case "get vol\n": return "3.725V\r\n";
        }
        // Any other command that fits the accepted set gets ok; everything else gets error.
        return Regex.IsMatch(request, @"^(cal (start|stop|save|point\[[12]\] power\[-?[\d.]+\])|set (coeff|linear|history) reset|set power\[-?[\d.]+\]|set idn\[[SPB]:[^\]]*\]|set time\[\d\d-\d\d-\d\d-\d\d-\d\d\]|sys off\[1\])\n$")
            ? "ok\r\n"
            : "error\r\n";
    }

    private Prod_OPM_Gen Connect()
    {
        var meter = new Prod_OPM_Gen(Serial()) { WAVEDELAY = 10 };
        // Subscribe before Open so the connect event raised while opening is recorded.
        meter.ConnectEvent += (s, e) => connectEvents.Add(e.IsConnect);
        return Open(meter);
    }

    [Fact]
    public void ConnectsAndIdentifies()
    {
        var fake = Fake(Meter);
        int identified = 0;
        var meter = new Prod_OPM_Gen(Serial());
        meter.ConnectEvent += (s, e) => connectEvents.Add(e.IsConnect);
        meter.IdentifyEvent += (s, e) => identified++;

        Open(meter);

        // Opening sends only *idn and raises IdentifyEvent once.
        Assert.Equal(1, identified);
        Assert.True(meter.IsIdentity());
        Assert.True(meter.IsConnect());
        Assert.Equal(new[] { true }, connectEvents);
        Assert.Equal(new[] { "*idn\n" }, fake.Texts);
    }

    [Fact]
    public void ForeignAnswerLeavesItUnidentifiedAndDisconnected()
    {
        Fake(request => "HELLO\r\n");
        var meter = Connect();

        // An unrecognised *idn answer leaves the meter unidentified, and the link is dropped after
        // connecting.
        Assert.False(meter.IsIdentity());
        Assert.False(meter.IsConnect());
        Assert.Equal(new[] { true, false }, connectEvents);
    }

    [Fact]
    public void UploadsTheStoredRecords()
    {
        Fake(Meter);
        var meter = Connect();

        int count = meter.GetHistoryCount().Value;
        // Records are fetched by 1-based index up to the count.
        var records = Enumerable.Range(1, count).Select(i => Record.Parse(i, meter.GetHistory(i))).ToList();

        Assert.Equal(3, count);
        Assert.Equal(new[] { 1310, 1550, 850 }, records.Select(r => r.Wavelength));
        // 0.0005 with unit code 0 becomes 500 nW; rounding hides float error from the scaling.
        Assert.Equal(new[] { -12.34, 500, -1.5 }, records.Select(r => Math.Round(r.Power, 6)));
        Assert.Equal(new[] { "dBm", "nW", "dB" }, records.Select(r => r.PowerUnit));
        Assert.Equal(new[] { -3.2, -3.2, -10 }, records.Select(r => r.RefPower));
        Assert.Equal(new[] { 0, 270, 1000 }, records.Select(r => r.Frequency));
        Assert.Empty(errors);
    }

    [Fact]
    public void CleanUpWipesTheHistory()
    {
        bool refuse = false;
        var fake = Fake(request => refuse ? "error\r\n" : Meter(request));
        var meter = Connect();

        Assert.True(meter.WipeHistory());
        Assert.Equal("set history reset\n", fake.Texts.Last());
        Assert.Empty(errors);

        refuse = true;
        Assert.False(meter.WipeHistory());
        // An error reply is reported as a TimeoutException.
        Assert.IsType<TimeoutException>(Assert.Single(errors));
    }

    [Fact]
    public void ReadsItsIdentity()
    {
        Fake(Meter);
        var meter = Connect();

        Assert.Equal("A123456", meter.GetSN());
        Assert.Equal("OPM-X1", meter.GetProductName());
        // The software version is taken from the SoftVer:V1.2.3 line of the *ver answer.
        Assert.Equal("V1.2.3", meter.GetSoftVer()["SoftVer"]);
    }

    [Fact]
    public void ReadsPowerAtAWavelength()
    {
        var fake = Fake(Meter);
        var meter = Connect();
        // The fake starts on 850, so the first read must set and confirm 1310.
        wavelength = "850";

        Assert.Equal(-12.34, meter.GetPower("1310"));
        Assert.Equal(new[] { "*idn\n", "set wavelength[1310nm]\n", "get wavelength\n", "get power\n" }, fake.Texts);

        // The driver is already on 1310, so only get power is sent.
        Assert.Equal(-12.34, InGerman(() => meter.GetPower("1310")));
        Assert.Equal("get power\n", fake.Texts.Last());
        Assert.Equal(5, fake.Requests.Count);

        // 1551 is rejected before sending, and the recorded error wraps an ArgumentException.
        Assert.Null(meter.GetPower("1551"));
        Assert.IsType<ArgumentException>(Assert.Single(errors).InnerException);
        Assert.Equal(5, fake.Requests.Count);
    }

    [Fact]
    public void Calibrates()
    {
        var fake = Fake(Meter);
        var meter = Connect();

        // The first point sets the wavelength and confirms it; the final point reuses it, then
        // saves and stops.
        Assert.True(meter.SetLinear("1550", 3, -10, isLevelFirstPoint: true));
        Assert.True(InGerman(() => meter.SetLinear("1550", 3, -30.5, isTotalFinalPoint: true)));
        // -7.25 is sent with one decimal as -7.2.
        Assert.True(InGerman(() => meter.SetRatio("1310", -7.25)));
        Assert.True(meter.WipeRatio());
        Assert.True(meter.WipeEEPROM());
        // GetVolt opens calibration, sets the wavelength and level 2, and closes calibration. It
        // reads the volt line as 3.725 despite the comma culture.
        Assert.Equal(3.725, InGerman(() => meter.GetVolt("1550", false, 2)));

        Assert.Empty(errors);
        Assert.Equal(new[]
        {
            "*idn\n",
            "cal start\n", "set wavelength[1550nm]\n", "get wavelength\n", "cal level[3]\n", "cal point[1] power[-10]\n",
            "cal level[3]\n", "cal point[2] power[-30.5]\n", "cal save\n", "cal stop\n",
            "set wavelength[1310nm]\n", "get wavelength\n", "set power[-7.2]\n",
            "set coeff reset\n",
            "set linear reset\n",
            "cal start\n", "set wavelength[1550nm]\n", "get wavelength\n", "cal level[2]\n", "get vol\n", "cal stop\n",
        }, fake.Texts);
    }

    [Fact]
    public void WritesItsSettings()
    {
        var fake = Fake(Meter);
        var meter = Connect();

        Assert.True(meter.SetSN("B7654321"));
        Assert.True(meter.SetProductName("OPM X2"));
        Assert.True(meter.SetTime());
        Assert.True(meter.SetAutoPowerOff());
        Assert.True(meter.SetBTName("OPM_BT2"));

        Assert.Empty(errors);
        Assert.Equal(new[] { "set idn[S:B7654321]\n", "set idn[P:OPM X2]\n", "sys off[1]\n", "set idn[B:OPM_BT2]\n" },
            fake.Texts.Where(t => !t.StartsWith("set time") && t != "*idn\n"));
        // SetTime's command is the fourth text, after *idn, SetSN and SetProductName, and uses
        // two-digit dash-separated fields.
        Assert.Matches(@"^set time\[\d\d-\d\d-\d\d-\d\d-\d\d\]\n$", fake.Texts[3]);
    }

    [Fact]
    public void SerialLinkJoinsSplitRepliesAndReportsDisconnect()
    {
        FakeSerialDevice fake = null;
        fake = Fake(request =>
        {
            if (request != "get power\n")
                return Meter(request);
            // Send the first part at once and the rest after 300 ms, so the reply arrives in two
            // pieces.
            fake.Write("-12.");
            Thread.Sleep(300);
            return "34dBm\r\n";
        });
        var meter = Connect();

        // The driver joins the two pieces before parsing.
        Assert.Equal(-12.34, meter.GetPower("1310"));

        meter.DisConnect();
        Assert.Equal(new[] { true, false }, connectEvents);
        Assert.False(meter.IsConnect());
        // After the disconnect, GetSN gives null and records one BreakConnectException.
        Assert.Null(meter.GetSN());
        Assert.IsType<BreakConnectException>(Assert.Single(errors));
    }
}
