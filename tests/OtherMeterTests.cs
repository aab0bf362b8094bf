/*
 * Runs more optical power meter drivers against fakes. Binary-frame meters and text-command meters
 * answer over the serial pair, and one meter is reached through a real loopback TCP listener. Each
 * test checks parsed readings and the exact order of requests each call sends. It also checks that
 * a rejected wavelength, channel or set number gives null or false, records one error each and
 * sends nothing. Head and PutBigEndian compare and build the binary frames, and Fho serves both
 * FHO meter tests with one expected request list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using GLib.Device;
using GLib.Device.Implementation;
using GLib.IO;
using Xunit;

/// <summary>
/// The other meters' drivers against fakes that answer in the frames each protocol class's parsers
/// read; where a parser's rule looks odd, the fake follows the parser.
/// </summary>
public class OtherMeterTests : DeviceTests
{
    /// <summary>
    /// Compares only the first five bytes of each frame.
    /// </summary>
    private static string Head(byte[] frame) => Convert.ToHexString(frame, 0, Math.Min(5, frame.Length));

    /// <summary>A float high byte first, as the 79-byte frames carry them.</summary>
    private static void PutBigEndian(byte[] frame, int at, float value) => BitConverter.GetBytes(value).Reverse().ToArray().CopyTo(frame, at);

    [Fact]
    public void GenHexReadsPowerAndCalibratesInBinaryFrames()
    {
        var fake = Fake((byte[] request) =>
        {
            // Echo every request; when byte 1 is 1, put 0.001 as a little-endian float at offset 5
            // for GetPower to read.
            var reply = (byte[])request.Clone();
            if (request[1] == 0x01)
                BitConverter.GetBytes(0.001f).CopyTo(reply, 5);
            return reply;
        });
        var meter = Open(new Prod_OPM_GenHex(Serial()) { WAVEDELAY = 10 });

        // A reading of 0.001 mW gives 10·log10(0.001) = -30 dBm.
        Assert.Equal(-30, meter.GetPower("1310"));
        Assert.True(meter.SetLinear("1550", 2, -10, isLevelFirstPoint: true));
        Assert.True(meter.SetLinear("1550", 2, -30, isTotalFinalPoint: true));
        Assert.True(meter.SetRatio("1550", 3));
        Assert.True(meter.WipeRatio());
        Assert.True(meter.WipeEEPROM());

        Assert.Empty(errors);
        Assert.Equal(new[]
        {
            "AA02010100", "AA02010102", "AA01000000",
            "AA03010102", "AA02010104", "AA03020000",
            "AA03028000", "AA03040000", "AA03010000",
            "AA03030000", "AA03050000", "AA03050000",
        }, fake.Requests.Select(Head));
        // Every frame the driver sends is 13 bytes long.
        Assert.All(fake.Requests, r => Assert.Equal(13, r.Length));
        // The sixth frame carries the -10 dBm calibration point as 0.1, that is 10^(-10/10) mW, in
        // the same float slot.
        Assert.Equal(0.1f, BitConverter.ToSingle(fake.Requests[5], 5));

        // 1300 is not a wavelength this driver takes: both calls fail, each records an error, and
        // no frame is sent.
        Assert.Null(meter.GetPower("1300"));
        Assert.False(meter.SetRatio("1300", 3));
        Assert.Equal(2, errors.Count);
        Assert.Equal(12, fake.Requests.Count);
    }

    [Fact]
    public void PdaReadsPowerAndSavesARatio()
    {
        // Only the listed commands, with these exact values, get ok; anything else gets an error
        // line.
        var fake = Fake((string request) => request switch
        {
            "*idn\n" => Idn,
            "get power[CW1310]\n" => "-12.34dBm\r\n",
            _ => Regex.IsMatch(request, @"^(set wavelength\[CW1310\]|set power\[-7.3\]|cal start|cal save|cal stop)\n$") ? "ok\r\n" : "error\r\n",
        });
        var meter = Open(new Prod_OPM_PDA(Serial()) { WAVEDELAY = 10 });

        Assert.Equal(-12.34, meter.GetPower("CW1310"));
        Assert.True(meter.SetRatio("CW1310", -7.3));
        Assert.True(meter.EnterSet());
        Assert.True(meter.SaveRatio());

        Assert.Empty(errors);
        // SetRatio sends the wavelength and then the power, EnterSet sends cal start, and
        // SaveRatio ends the list with cal save and cal stop.
        Assert.Equal(new[] { "*idn\n", "get power[CW1310]\n", "set wavelength[CW1310]\n", "set power[-7.3]\n", "cal start\n", "cal save\n", "cal stop\n" }, fake.Texts);

        // CW1311 and a bare 1310 are both refused before sending, as the unchanged request count
        // shows.
        Assert.Null(meter.GetPower("CW1311"));
        Assert.Single(errors);
        Assert.False(meter.SetRatio("1310", -7.3));
        Assert.Equal(7, fake.Requests.Count);
    }

    [Fact]
    public void PonReadsPowerAndHistoryAndCalibrates()
    {
        var fake = Fake((string request) => request switch
        {
            "*idn\n" => Idn,
            "get power[1310]\n" => "-12.34dBm\r\n",
            "get history\n" => "5\r\n",
            "cal level[3]\n" => "3\r\n",
            _ => Regex.IsMatch(request, @"^(cal (start|stop|save|point\[[12]\] power\[-?[\d.]+\])|set wavelength\[\d+\]|set (coeff|linear) reset|set power\[-?[\d.]+\])\n$") ? "ok\r\n" : "error\r\n",
        });
        var meter = Open(new Prod_OPM_PON(Serial()));

        Assert.True(meter.IsIdentity());
        // The reply's dot decimal is read the same under a comma-decimal culture.
        Assert.Equal(-12.34, InGerman(() => meter.GetPower("1310")));
        Assert.Equal(5, meter.GetHistoryCount());
        // The first point opens calibration and the final point saves and closes it; each point
        // sends its wavelength and level again.
        Assert.True(meter.SetLinear("1550", 3, -10, isLevelFirstPoint: true));
        Assert.True(meter.SetLinear("1550", 3, -30, isTotalFinalPoint: true));
        // The ratio goes out with one decimal: -7.25 is sent as -7.2.
        Assert.True(meter.SetRatio("1310", -7.25));
        Assert.True(meter.WipeRatio());
        Assert.True(meter.WipeEEPROM());

        Assert.Empty(errors);
        Assert.Equal(new[]
        {
            "*idn\n", "get power[1310]\n", "get history\n",
            "cal start\n", "set wavelength[1550]\n", "cal level[3]\n", "cal point[1] power[-10]\n",
            "set wavelength[1550]\n", "cal level[3]\n", "cal point[2] power[-30]\n", "cal save\n", "cal stop\n",
            "set wavelength[1310]\n", "set power[-7.2]\n", "set coeff reset\n", "set linear reset\n",
        }, fake.Texts);

        // Both wavelengths are refused before sending, so the count stays at 16.
        Assert.False(meter.SetRatio("1300", -7));
        Assert.Null(meter.GetPower("850"));
        Assert.Equal(2, errors.Count);
        Assert.Equal(16, fake.Requests.Count);

        // Thresholds travel with dots whatever the culture.
        var protocol = ProtProd_OPM_PON.GetInstance();
        // Set number 1 appears as index 0 in the text, and each value is written with two
        // decimals.
        Assert.Equal("set threshold[0] 1310[-10.50,-20.25,-30.00]\n", InGerman(() => Encoding.UTF8.GetString(protocol.SetThreshold(1, "1310", w => true, -10.5f, -20.25f, -30f).ToArray())));
        Assert.Equal(new[] { -10.5f, -20.25f, -30f }, InGerman(() => protocol.GetThreshold(new List<byte>(Encoding.UTF8.GetBytes("-10.50,-20.25,-30.00\r\n")))));
    }

    [Fact]
    public void Pon2G10ReadsHistoryAndKeepsThresholds()
    {
        byte[] stored = null;
        var fake = Fake((byte[] request) =>
        {
            // Every reply is 79 bytes and starts with 0xAA; byte 1 of the request picks which
            // fields are filled.
            var reply = new byte[79];
            reply[0] = 0xAA;
            switch (request[1])
            {
                case 0x50:
                    // The history count, 2, goes in byte 6.
                    reply[6] = 2;
                    break;
                case 0x51:
                    // The parser wants the id after the one asked for.
                    reply[6] = (byte)(request[3] + 1);
                    if (request[3] == 0)
                    {
                        (reply[7], reply[8]) = (1, 3);
                        // Values are big-endian floats at the offsets the record parser reads.
                        PutBigEndian(reply, 10, 0.001f);
                    }
                    else
                    {
                        (reply[7], reply[8]) = (2, 5);
                        PutBigEndian(reply, 20, 0.1f);
                        PutBigEndian(reply, 25, (float)Math.Pow(10, -2.5));
                    }
                    break;
                case 0x40:
                    // Threshold read and write replies carry the request's byte 2 plus 0xA0, as
                    // the parser expects.
                    reply[2] = (byte)(0xA0 + request[2]);
                    stored?.CopyTo(reply, 5);
                    break;
                case 0x41:
                    reply[2] = (byte)(0xA0 + request[2]);
                    // Keep the 72 written bytes, 18 floats of 4 bytes each, to return on the next
                    // read.
                    stored = request.Skip(5).Take(72).ToArray();
                    break;
            }
            return reply;
        });
        var meter = Open(new Prod_OPM_PON_2G10(Serial()));
        // 18 values, from -10 down to -27.
        var thresholds = Enumerable.Range(0, 18).Select(i => -10f - i).ToList();

        Assert.Equal(2, meter.GetHistoryCount());
        // The first record's 0.001 float is shown as -30.00.
        Assert.Equal(new[] { "1310nm", "-30.00", "0", "2", "0" }, meter.GetHistory(0));
        Assert.Equal(new[] { "1550nm", "15.00", "-25.00", "1", "0" }, InGerman(() => meter.GetHistory(1)));
        Assert.True(meter.SetThresholdSet(3, thresholds));
        // The set written to slot 3 reads back unchanged.
        Assert.Equal(thresholds, meter.GetThresholdSet(3).Select(v => (float)Math.Round(v, 3)));
        Assert.True(meter.SetThresholdSet(10, thresholds));
        Assert.True(meter.Save());

        Assert.Empty(errors);
        Assert.All(fake.Requests, r => Assert.Equal(79, r.Length));
        // The order is the connect frame, history count, two records, write, read and write, then
        // the two frames from Save.
        Assert.Equal(new byte[] { 0xAA, 0x50, 0x51, 0x51, 0x41, 0x40, 0x41, 0xAA, 0xAA }, fake.Requests.Select(r => r[1]));
        // Set numbers go out one lower: 3 becomes 2 and 10 becomes 9.
        Assert.Equal(new byte[] { 2, 2, 9 }, fake.Requests.Where(r => r[1] is 0x40 or 0x41).Select(r => r[2]));

        // Set 11 is out of range and fails with one error.
        Assert.Null(meter.GetThresholdSet(11));
        Assert.Single(errors);
    }

    /// <summary>
    /// Shared FHO fake: the mode switches and the two expected set commands get ok, and
    /// at_user_mode adds a shell prompt line after ok.
    /// </summary>
    private string Fho(string request) => request switch
    {
        "sys echo close\n" or "at_factory_mode\n" or "set wavelength[1550]\n" or "set power[-7.3]\n" => "ok\r\n",
        "at_user_mode\n" => "ok\r\nmsh />\r\n",
        "get power[1310]\n" => "-12.34\r\n",
        _ => "error\r\n",
    };

    /// <summary>
    /// Expected texts for both FHO tests: the echo-off line sent on connect, then GetPower's single
    /// request, then SetRatio wrapped between factory and user mode.
    /// </summary>
    private static readonly string[] FhoRequests =
    {
        "sys echo close\n", "get power[1310]\n", "at_factory_mode\n", "set wavelength[1550]\n", "set power[-7.3]\n", "at_user_mode\n",
    };

    [Fact]
    public void Fho1000ReadsPowerAndSetsARatio()
    {
        var fake = Fake(Fho);
        var meter = Open(new Prod_FHO1000(Serial()));

        Assert.Equal(-12.34, InGerman(() => meter.GetPower("1310")));
        Assert.True(meter.SetRatio("1550", -7.3));
        Assert.Empty(errors);
        Assert.Equal(FhoRequests, fake.Texts);

        // 1551 is refused with one error and no request.
        Assert.Null(meter.GetPower("1551"));
        Assert.Single(errors);
        Assert.Equal(6, fake.Requests.Count);

        // A long calibration passes only when it ends in [ok].
        var protocol = ProtProd_FHO1000.GetInstance();
        Assert.True(protocol.GetLongTermSet(new List<byte>(Encoding.UTF8.GetBytes("rcv ok\r\ncal ref [ok] done\r\n"))));
        Assert.False(protocol.GetLongTermSet(new List<byte>(Encoding.UTF8.GetBytes("rcv ok\r\ncal ref [err] failed\r\n"))));
    }

    [Fact]
    public void Fho5000ReadsPowerAndSetsARatio()
    {
        var fake = Fake(Fho);
        var meter = Open(new Prod_FHO5000(Serial()));

        Assert.Equal(-12.34, meter.GetPower("1310"));
        Assert.True(meter.SetRatio("1550", -7.3));
        Assert.Empty(errors);
        Assert.Equal(FhoRequests, fake.Texts);

        // 980 is refused with one error.
        Assert.False(meter.SetRatio("980", -7.3));
        Assert.Single(errors);
    }

    [Fact]
    public void Aq2200ReadsPowerInItsSlotOverTcp()
    {
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint below.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var requests = new List<string>();
        // The listener task plays the instrument: it reads newline-ended commands and answers
        // queries with \r-ended lines, while setting commands get no reply.
        var instrument = Task.Run(() =>
        {
            using var peer = listener.AcceptTcpClient();
            var stream = peer.GetStream();
            var reader = new StreamReader(stream);
            try
            {
                for (string line; (line = reader.ReadLine()) != null;)
                {
                    // The list is locked because the test thread reads it while this task appends.
                    lock (requests)
                        requests.Add(line);
                    string reply = line == "*IDN?" ? "YOKOGAWA,AQ2211,91N000001,1.00\r"
                        : line.EndsWith("WAVELENGTH?") ? "+1.55000000E-006\r"
                        : line.EndsWith("CONTINUOUS?") ? "1\r"
                        : line.EndsWith("POWER?") ? "-1.23400000E+001\r"
                        : null;
                    if (reply != null)
                        stream.Write(Encoding.UTF8.GetBytes(reply));
                }
            }
            catch (IOException)
            {
                // The driver closed the link.
            }
        });
        // Slot 3 comes from the constructor and channel 2 from the connection setting; both appear
        // in each command.
        var meter = Open(new DevOPM_AQ2200(new TCPConnection(new TCPConnectParam("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, 2)), 3));

        Assert.True(meter.IsIdentity());
        // -1.23400000E+001 parses to -12.34. The read is preceded by setting and querying
        // wavelength and continuous mode, and followed by setting continuous mode again.
        Assert.Equal(-12.34, meter.GetPower("1550", 1));
        Assert.Empty(errors);
        Assert.Equal(new[]
        {
            "*IDN?",
            ":SENSE3:CHANNEL1:POWER:WAVELENGTH 1550.0NM", ":SENSE3:CHANNEL1:POWER:WAVELENGTH?",
            ":INITIATE3:CHANNEL1:CONTINUOUS 1", ":INITIATE3:CHANNEL1:CONTINUOUS?",
            ":READ3:CHANNEL1:POWER?",
            ":INITIATE3:CHANNEL1:CONTINUOUS 1", ":INITIATE3:CHANNEL1:CONTINUOUS?",
        }, requests);

        // Channel 0 is the connection setting's channel.
        Assert.Equal(-12.34, meter.GetPower("1550"));
        // The read is third from the end because the continuous set and query follow it.
        Assert.Equal(":READ3:CHANNEL2:POWER?", requests[requests.Count - 3]);

        // Channel 3, 1800 nm and a non-numeric wavelength each return null with an
        // ArgumentOutOfRangeException.
        Assert.Null(meter.GetPower("1550", 3));
        Assert.Null(meter.GetPower("1800", 1));
        Assert.Null(meter.GetPower("abc", 1));
        Assert.All(errors, e => Assert.IsType<ArgumentOutOfRangeException>(e));
        Assert.Equal(3, errors.Count);

        // Closing the link ends the task's read loop, by end of stream or IOException, so the wait
        // returns.
        meter.DisConnect();
        Assert.True(instrument.Wait(5000));
        listener.Stop();
    }

    [Fact]
    public void Wg3015ReadsPowerAtTheNearestWavelength()
    {
        var fake = Fake((byte[] request) =>
        {
            var reply = (byte[])request.Clone();
            // When byte 1 is 1, bytes 7 to 9 hold the reading that the parser turns into -12.34.
            if (request[1] == 0x01)
                (reply[7], reply[8], reply[9]) = (1, 0x12, 0x34);
            return reply;
        });
        var meter = Open(new DevOPM_WG3015(Serial()));

        // 1310.6 is matched to the nearest wavelength, and the result is compared to nine places.
        Assert.Equal(-12.34, meter.GetPower("1310.6").Value, 9);
        Assert.Empty(errors);
        Assert.Equal(new[] { "AA30000000", "AA02010103", "AA01000000" }, fake.Requests.Select(Head));

        // 1400 fails with an InvalidOperationException and no frame is sent.
        Assert.Null(meter.GetPower("1400"));
        Assert.IsType<InvalidOperationException>(Assert.Single(errors));
        Assert.Equal(3, fake.Requests.Count);
    }
}
