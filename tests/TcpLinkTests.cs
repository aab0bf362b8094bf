/*
 * Drives the TCP client and server connections against real loopback sockets, and checks the
 * helpers that build device drivers from a name. Watch turns the connection and message events
 * into blocking queues, and Take waits on them, so each test can assert events in the order they
 * are raised. The TCP tests cover connecting, splitting incoming data into messages, writing,
 * reporting a lost link only once, and closing. Ended then confirms from the far side that the
 * socket really closed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using GLib.Device;
using GLib.IO;
using GLib.Util;
using Xunit;

public class TcpLinkTests
{
    /// <summary>
    /// Binding port 0 makes the system choose a free port; the listener is stopped again so the
    /// server under test can bind that port itself.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static (BlockingCollection<string> Messages, BlockingCollection<bool> Connects) Watch(Connection connection)
    {
        var messages = new BlockingCollection<string>();
        var connects = new BlockingCollection<bool>();
        // Handlers only queue what they receive, so the test thread can wait on events that may be
        // raised on other threads.
        connection.MessageArrivedEvent += (s, e) => messages.Add(Encoding.UTF8.GetString(e.Buff));
        connection.ConnectEvent += (s, e) => connects.Add(e.IsConnect);
        return (messages, connects);
    }

    private static T Take<T>(BlockingCollection<T> items)
    {
        // TryTake gives up after five seconds and fails with a message, so a missing event fails
        // the test instead of hanging it.
        Assert.True(items.TryTake(out T item, TimeSpan.FromSeconds(5)), "nothing arrived in time");
        return item;
    }

    /// <summary>The far side sees the link end: an orderly close or a reset.</summary>
    private static bool Ended(NetworkStream stream)
    {
        try
        {
            // Blocks until a byte arrives or the link ends: 0 means an orderly shutdown, while a
            // reset surfaces as the IOException below; any real data byte returns false.
            return stream.Read(new byte[1]) == 0;
        }
        catch (IOException)
        {
            return true;
        }
    }

    [Fact]
    public void TcpConnectionTalksToAnInstrumentAndDisconnects()
    {
        var instrument = new TcpListener(IPAddress.Loopback, 0);
        instrument.Start();
        var connection = new TCPConnection(new TCPConnectParam("127.0.0.1", ((IPEndPoint)instrument.LocalEndpoint).Port));
        var (messages, connects) = Watch(connection);

        Assert.True(connection.Connect());
        // The listener's backlog holds the client's connection, so accepting after Connect has
        // returned still works.
        using var peer = instrument.AcceptTcpClient();
        var stream = peer.GetStream();
        Assert.True(Take(connects));

        connection.Write(new List<byte>(Encoding.UTF8.GetBytes("*IDN?\n")));
        var request = new byte[6];
        stream.ReadExactly(request);
        Assert.Equal("*IDN?\n", Encoding.UTF8.GetString(request));

        stream.Write(Encoding.UTF8.GetBytes("a\rb\rc"));
        // Messages end at the last carriage return: "a\rb\rc" gives "a\rb\r" and keeps "c" back.
        Assert.Equal("a\rb\r", Take(messages));
        stream.Write(Encoding.UTF8.GetBytes("d\r"));
        // The kept "c" is joined to the next chunk "d\r", giving "cd\r".
        Assert.Equal("cd\r", Take(messages));

        connection.DisConnect();
        Assert.False(Take(connects));
        Assert.True(Ended(stream));
        instrument.Stop();
    }

    [Fact]
    public void TcpConnectionReportsALostLinkOnce()
    {
        var instrument = new TcpListener(IPAddress.Loopback, 0);
        instrument.Start();
        var connection = new TCPConnection(new TCPConnectParam("127.0.0.1", ((IPEndPoint)instrument.LocalEndpoint).Port));
        var (_, connects) = Watch(connection);

        Assert.True(connection.Connect());
        Assert.True(Take(connects));
        // The instrument drops the link with a reset, so the next probe fails.
        using (var peer = instrument.AcceptTcpClient())
            peer.Client.LingerState = new LingerOption(true, 0);
        // The peer closed with a zero linger time, which resets the link, so the connection must
        // raise a single false event.
        Assert.False(Take(connects));
        // No second false event within 2.5 seconds shows the loss is reported only once.
        Assert.False(connects.TryTake(out _, TimeSpan.FromSeconds(2.5)));
        connection.DisConnect();
        instrument.Stop();
    }

    [Fact]
    public void TcpServerAcceptsAPeerAndDeliversWholeLines()
    {
        int port = FreePort();
        var server = new TCPSeverConnection(new TCPConnectParam("127.0.0.1", port));
        var (messages, connects) = Watch(server);

        Assert.True(server.Connect());
        using (var peer = new TcpClient("127.0.0.1", port))
        {
            Assert.True(Take(connects));
            // Here the leading \0 is dropped and \r\n becomes \n; "wor" waits until "ld\r\n"
            // completes "world\n".
            peer.GetStream().Write(Encoding.UTF8.GetBytes("\0hello\r\nwor"));
            Assert.Equal("hello\n", Take(messages));
            peer.GetStream().Write(Encoding.UTF8.GetBytes("ld\r\n"));
            Assert.Equal("world\n", Take(messages));

            // Write goes to the peer the server accepted.
            server.Write(new List<byte>(Encoding.UTF8.GetBytes("ok\n")));
            var reply = new byte[3];
            peer.GetStream().ReadExactly(reply);
            Assert.Equal("ok\n", Encoding.UTF8.GetString(reply));
        }
        // The peer went away.
        Assert.False(Take(connects));

        // Calling Connect again lets the same server accept a new peer on the same port.
        Assert.True(server.Connect());
        using var second = new TcpClient("127.0.0.1", port);
        Assert.True(Take(connects));
        server.DisConnect();
        Assert.False(Take(connects));
        // DisConnect also closes the accepted peer's socket, so the client sees the link end.
        Assert.True(Ended(second.GetStream()));
        server.Destruct();
    }

    [Fact]
    public void TcpServerKeepsALinkWhoseDataWaitsToBeRead()
    {
        int port = FreePort();
        var server = new TCPSeverConnection(new TCPConnectParam("127.0.0.1", port));
        var connects = new BlockingCollection<bool>();
        server.ConnectEvent += (s, e) => connects.Add(e.IsConnect);
        // A slow reader: the next line stays unread while the first is handled.
        server.MessageArrivedEvent += (s, e) => Thread.Sleep(2500);

        Assert.True(server.Connect());
        using var peer = new TcpClient("127.0.0.1", port);
        Assert.True(Take(connects));
        peer.GetStream().Write(Encoding.UTF8.GetBytes("a\n"));
        // The pause lets the first line be handled, so the handler is already sleeping when the
        // second line is written.
        Thread.Sleep(100);
        peer.GetStream().Write(Encoding.UTF8.GetBytes("b\n"));
        // While the handler sleeps, "b\n" sits unread; no false event in 2.5 seconds shows unread
        // data is not mistaken for a lost link.
        Assert.False(connects.TryTake(out _, TimeSpan.FromSeconds(2.5)));
        server.DisConnect();
        server.Destruct();
    }

    [Fact]
    public void DeviceHelperBuildsTheDriverNamedByKindAndModel()
    {
        // The connection is only handed to constructors; Connect is never called here.
        var connection = new SerialConnection(new SerialConnectParam("COM7", 9600, 0));

        // The kind "pda" with the base type Prod_AbOPM selects Prod_OPM_PDA.
        Assert.IsType<Prod_OPM_PDA>(DeviceHelper.GetInstance<Prod_AbOPM>("pda", connection));
        // With a concrete type argument, any kind name yields that type.
        Assert.IsType<Prod_OPM_Gen>(DeviceHelper.GetInstance<Prod_OPM_Gen>("anything", connection));
#pragma warning disable CS0618 // the port-name overload is marked obsolete
        // Model names match regardless of case: "wg3020" and "Wg3023" both resolve.
        Assert.IsType<DevATT_WG3020>(DeviceHelper.GetInstance<AbstrDev_ATT>("wg3020", "COM7"));
        Assert.IsType<DevOS_WG3023>(DeviceHelper.GetInstance<AbstrDev_OS>("Wg3023", "COM7"));
        // Unknown names throw ArgumentOutOfRangeException from both overloads.
        Assert.Throws<ArgumentOutOfRangeException>(() => DeviceHelper.GetInstance<AbstrDev_OPM>("nope", "COM7"));
#pragma warning restore CS0618
        Assert.Throws<ArgumentOutOfRangeException>(() => DeviceHelper.GetInstance<Prod_AbOPM>("nope", connection));
    }

    [Fact]
    public void DutHelperTakesTheClassNamedExactly()
    {
        var connection = new SerialConnection(new SerialConnectParam("COM7", 9600, 0));

        Assert.IsType<Prod_OPM_GenHex>(DutHelper.GetInstance("Prod_OPM_GenHex", connection));
        Assert.Equal(typeof(Prod_OPM_Gen), DutHelper.GetType("Prod_OPM_Gen"));
        // DutHelper matches class names with exact case: GetType returns null for the lower-case
        // name, and GetInstance throws for it.
        Assert.Null(DutHelper.GetType("prod_opm_gen"));
        Assert.Throws<ArgumentOutOfRangeException>(() => DutHelper.GetInstance("prod_opm_gen", connection));
    }
}
