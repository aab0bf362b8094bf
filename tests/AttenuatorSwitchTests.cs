/*
 * Drives two optical attenuator models and two optical switch models through fakes on the serial
 * pair, checking the values they report and the exact requests they send. Each test builds a fake
 * from a reply function and opens a driver on Serial(). It then compares the fake's recorded
 * requests, shown by Hex or as text, against the expected order. Failing calls must return false
 * or throw, and errors must stay empty throughout.
 */
using System;
using System.Linq;
using System.Text;
using GLib.Device;
using Xunit;

/// <summary>
/// The attenuators' and switches' drivers against fakes on the serial pair, answering in the frames
/// each protocol class's parsers read.
/// </summary>
public class AttenuatorSwitchTests : DeviceTests
{
    /// <summary>
    /// Only the first six bytes are compared, or fewer for shorter frames, so the tails of the
    /// 16-byte frames are checked only by their length.
    /// </summary>
    private static string Hex(byte[] frame) => Convert.ToHexString(frame, 0, Math.Min(6, frame.Length));

    [Fact]
    public void Wg3020SetsTheNearestWavelengthAndBcdAttenuation()
    {
        // The fake echoes each request unchanged, and the driver accepts that echo as its reply.
        var fake = Fake((byte[] request) => request);
        var att = Open(new DevATT_WG3020(Serial()));

        Assert.True(att.SetAttDevice(1300, 12.34));
        // 1320 is stored as the nearest supported wavelength, 1310, as the read-back below shows.
        Assert.True(att.SetAttDevice(1320, 5.5));
        Assert.Equal(1310, att.GetWavelength());
        Assert.Equal(5.5, att.GetAttValue());
        Assert.True(att.SetAttDevice(1560, 90));
        Assert.Equal(1550, att.GetWavelength());

        // The connect frame is followed by five more for three sets. The 1320 call, whose nearest
        // wavelength is unchanged, adds only one frame.
        Assert.Equal(new[] { "AA3000000000", "AA0201010100", "AA0202011234", "AA0202010550", "AA0201010300", "AA0202019000" }, fake.Requests.Select(Hex));
        Assert.All(fake.Requests, r => Assert.Equal(16, r.Length));
        // 90.5 is out of range: the call throws and the request count stays at six, so the check
        // runs before any frame is written.
        Assert.Throws<ArgumentOutOfRangeException>(() => att.SetAttDevice(1550, 90.5));
        Assert.Equal(6, fake.Requests.Count);
        Assert.Empty(errors);
    }

    [Fact]
    public void Wg3019SendsNoWavelengthAndOneDecimal()
    {
        var fake = Fake((byte[] request) => request);
        var att = Open(new DevATT_WG3019(Serial()));

        // Each set sends one frame, and the reported wavelength stays 850 after the 1550 call.
        Assert.True(att.SetAttDevice(850, 12.3));
        Assert.True(att.SetAttDevice(1550, 5.5));
        Assert.Equal(5.5, att.GetAttValue());
        Assert.Equal(850, att.GetWavelength());

        Assert.Equal(new[] { "AA3000000000", "AA0201000123", "AA0201000055" }, fake.Requests.Select(Hex));
        Assert.Empty(errors);
    }

    [Fact]
    public void Fha2s02SetsBcdAfterTheWavelengthCode()
    {
        bool acknowledge = true;
        // TEST is answered with the model text; any other request gets YES, or NO! when
        // acknowledge is false.
        var fake = Fake((byte[] request) => Encoding.ASCII.GetString(request) == "TEST"
            ? Encoding.ASCII.GetBytes("XH02")
            : Encoding.ASCII.GetBytes(acknowledge ? "YES" : "NO!"));
        var att = Open(new DevATT_FHA2S02(Serial()));

        Assert.True(att.SetAttDevice(1300, 12.5));
        Assert.Equal(12.5, att.GetAttValue());
        Assert.Equal(1310, att.GetWavelength());

        acknowledge = false;
        // A NO! reply makes the set fail and leaves the stored attenuation and wavelength as they
        // were.
        Assert.False(att.SetAttDevice(1600, 7));
        Assert.Equal(12.5, att.GetAttValue());
        Assert.Equal(1310, att.GetWavelength());

        // 60.5 returns false without sending a frame or adding an error, as the four expected
        // requests show.
        Assert.False(att.SetAttDevice(1550, 60.5));
        acknowledge = true;
        // Under a comma-decimal culture the request still carries the same digits.
        Assert.True(InGerman(() => att.SetAttDevice(1550, 7.25)));
        // TEST comes first, then the three sets the fake answered; the second of them is the
        // refused one.
        Assert.Equal(new[] { "54455354", "534554321250", "534554340700", "534554340725" }, fake.Requests.Select(Hex));
        Assert.Empty(errors);
    }

    [Fact]
    public void Wg3023SwitchesAndChecksTheChannelReadBack()
    {
        byte channel = 0;
        var fake = Fake((byte[] request) =>
        {
            // Echo the request, then patch in the identity text, the current channel or nothing,
            // depending on byte 1.
            var reply = (byte[])request.Clone();
            if (request[1] == 0x03)
                Encoding.ASCII.GetBytes("WG3023").CopyTo(reply, 2);
            // This switch is stuck short of channel 8.
            if (request[1] == 0x02 && request[3] < 8)
                channel = request[3];
            if (request[1] == 0x01)
                reply[2] = channel;
            return reply;
        });
        var os = Open(new DevOS_WG3023(Serial()));

        Assert.True(os.SetChannel(3));
        Assert.Equal(3, os.GetChannel());
        Assert.True(os.SetChannel(3));
        // The fake leaves the channel at 3, so the read-back disagrees and the set returns false.
        Assert.False(os.SetChannel(8));
        Assert.Equal(3, os.GetChannel());
        // Channel 9 returns false instead of throwing, unlike the JW8402 driver.
        Assert.False(os.SetChannel(9));

        Assert.Equal(new[] { "AA0300000000", "AA0201030000", "AA0100000000", "AA0100000000", "AA0201080000", "AA0100000000" }, fake.Requests.Select(Hex));
        Assert.Empty(errors);
    }

    [Fact]
    public void Jw8402SwitchesOnItsTextCommand()
    {
        // Any switch command beginning with <AD01_S_0 is accepted; anything else gets an error
        // reply.
        var fake = Fake((string request) => request.StartsWith("<AD01_S_0") ? "<AD01_OK>" : "<AD01_ERR>");
        var os = Open(new DevOS_JW8402(Serial()));

        // Connect's identify command has put the switch on channel 1.
        Assert.True(os.SetChannel(0));
        Assert.Equal(0, os.GetChannel());
        Assert.True(os.SetChannel(4));
        // Repeating the current channel sends nothing, as the three expected texts show.
        Assert.True(os.SetChannel(4));
        Assert.Equal(4, os.GetChannel());

        Assert.Equal(new[] { "<AD01_S_01>", "<AD01_S_00>", "<AD01_S_04>" }, fake.Texts);
        // Channel 9 throws before sending, so the request count stays at three.
        Assert.Throws<ArgumentOutOfRangeException>(() => os.SetChannel(9));
        Assert.Equal(3, fake.Requests.Count);
        Assert.Empty(errors);
    }
}
