/*
 * Checks the two connection-setting classes: their long and short text forms, parsing text back
 * into equal objects, and picking the right class from text. It also covers the TypeConverter used
 * for string conversion and what unparseable or pattern-failing input turns into. Equal settings
 * must also give connections that count as one hash key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using GLib.IO;
using Xunit;

public class ConnectParamTests
{
    [Fact]
    public void SettingsRoundTripThroughTheirText()
    {
        var serial = new SerialConnectParam("COM7", 19200, 2);
        // The long form lists name:value pairs, each ended by "; ", and is the form Parse and
        // PraseConnectParam read back.
        Assert.Equal("PortName:COM7; Baudrate:19200; Channel:2; ", serial.ToStringEx());
        Assert.Equal("COM7:19200:2", serial.ToStringSimple());
        Assert.Equal(serial, SerialConnectParam.Parse(serial.ToStringEx()));

        var tcp = new TCPConnectParam("127.0.0.1", 5025, 1);
        Assert.Equal("127.0.0.1:5025:1", tcp.ToStringSimple());
        Assert.Equal(tcp, TCPConnectParam.Parse(tcp.ToStringEx()));

        // PraseConnectParam tells the kind from the text alone and reports the class it built
        // through its out parameter.
        Assert.Equal(tcp, ConnectParam.PraseConnectParam(tcp.ToStringEx(), out Type tcpType));
        Assert.Equal(typeof(TCPConnectParam), tcpType);
        Assert.Equal(serial, ConnectParam.PraseConnectParam(serial.ToStringEx(), out Type serialType));
        Assert.Equal(typeof(SerialConnectParam), serialType);

        // Links on equal settings are one key.
        Assert.Single(new HashSet<Connection> { new SerialConnection(serial), new SerialConnection(SerialConnectParam.Parse(serial.ToStringEx())) });
    }

    [Fact]
    public void TextOfNeitherKindGivesNullOrDefaults()
    {
        // Null and text in neither format behave alike: PraseConnectParam gives no object and no
        // type, and each class's Parse gives its NewConnectParam defaults.
        foreach (var text in new[] { null, "COM7 at 9600" })
        {
            Assert.Null(ConnectParam.PraseConnectParam(text, out Type type));
            Assert.Null(type);
            Assert.Equal(SerialConnectParam.NewConnectParam, SerialConnectParam.Parse(text));
            Assert.Equal(TCPConnectParam.NewConnectParam, TCPConnectParam.Parse(text));
        }
    }

    [Fact]
    public void ConverterTurnsSettingsToAndFromText()
    {
        var converter = TypeDescriptor.GetConverter(typeof(SerialConnectParam));
        Assert.True(converter.CanConvertFrom(typeof(string)));
        var serial = new SerialConnectParam("COM3", 9600, 0);
        // The converter's string form is the long form, so it round-trips through ConvertFrom.
        var text = (string)converter.ConvertTo(serial, typeof(string));
        Assert.Equal(serial.ToStringEx(), text);
        Assert.Equal(serial, converter.ConvertFrom(text));

        var tcpText = new TCPConnectParam("127.0.0.1", 80).ToStringEx();
        Assert.Equal(new TCPConnectParam("127.0.0.1", 80), TypeDescriptor.GetConverter(typeof(TCPConnectParam)).ConvertFrom(tcpText));
        // The serial converter refuses TCP text with NotSupportedException instead of returning
        // defaults.
        Assert.Throws<NotSupportedException>(() => converter.ConvertFrom(tcpText));
    }

    [Fact]
    public void NameOrAddressFailingItsPatternStaysEmpty()
    {
        // A port name without the COM pattern, or a host name instead of an IP address, is kept as
        // an empty string while the other fields survive.
        Assert.Equal("PortName:; Baudrate:9600; Channel:0; ", new SerialConnectParam("ttyS0", 9600).ToStringEx());
        Assert.Equal(":80:0", new TCPConnectParam("host", 80).ToStringSimple());
    }
}
