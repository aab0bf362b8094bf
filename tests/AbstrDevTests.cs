using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GLib.Device;
using GLib.IO;
using Xunit;

/// <summary>
/// AbstrDev's own call rules (errors in a parser, cancel) through a small text device with one
/// protocol of each waiting mode, on the serial pair.
/// </summary>
public class AbstrDevTests : DeviceTests
{
    private sealed class TextDev : AbstrDev
    {
        public TextDev(Connection connection) : base(connection) { }

        public override event EventHandler<CommExceptionEventArgs> CommExceptionEvent;

        private static List<byte> Bytes(string text) => Encoding.UTF8.GetBytes(text).ToList();

        /// <summary>A whole line is the reply; "boom" breaks the parser with an error that is no analysis error.</summary>
        private static object Line(List<byte> data)
        {
            string text = Encoding.UTF8.GetString(data.ToArray());
            if (text.Contains("boom"))
                throw new InvalidOperationException("parser broke");
            return text.EndsWith("\n") ? text : throw new AnalysisException("incomplete");
        }

        protected override void InitProtocols() => Protocols = new List<Protocol>
        {
            new Protocol("Identify", Protocol.ProtocolMode.Ask, pms => Bytes("*idn\n"), data => (string)Line(data) == "ok\n", TimeSpan.FromSeconds(1)),
            new Protocol("Echo", Protocol.ProtocolMode.Ask, pms => Bytes(pms[0] + "\n"), Line, TimeSpan.FromSeconds(1)),
            new Protocol("Answer", Protocol.ProtocolMode.Answer, pms => Bytes("hello\n"), Line, TimeSpan.Zero),
            new Protocol("Beat", Protocol.ProtocolMode.Send, pms => Bytes("beat\n"), null, TimeSpan.FromMilliseconds(100)),
        };

        public object Call(string name, params object[] pms) => InvokeProtocol(name, pms);

        /// <summary>The call waits on a thread of its own, not on one of the pool's.</summary>
        public Task<object> Start(string name, params object[] pms) => Task.Factory.StartNew(() => Call(name, pms), TaskCreationOptions.LongRunning);
    }

    private TextDev Dev(out FakeSerialDevice fake)
    {
        fake = Fake((string request) => request switch { "*idn\n" => "ok\n", "beat\n" or "hello\n" => null, _ => request });
        return Open(new TextDev(Serial()));
    }

    /// <summary>What a call ended with, its result or its exception; it must end within 3 s.</summary>
    private static object Ended(Task<object> call)
    {
        Assert.True(((IAsyncResult)call).AsyncWaitHandle.WaitOne(3000), "the call did not end");
        return call.IsFaulted ? call.Exception.InnerException : call.Result;
    }

    [Fact]
    public void ParserErrorsEndTheCallAndFreeTheDevice()
    {
        var dev = Dev(out var fake);

        Assert.IsType<InvalidOperationException>(Ended(dev.Start("Echo", "boom")));
        Assert.Equal("hi\n", Ended(dev.Start("Echo", "hi")));

        var answer = dev.Start("Answer");
        Thread.Sleep(300);
        fake.Write("boom\n");
        Assert.IsType<InvalidOperationException>(Ended(answer));
        Assert.Equal("hi\n", Ended(dev.Start("Echo", "hi")));
    }

    [Fact]
    public void CancelEndsAWaitingCall()
    {
        var dev = Dev(out var fake);

        var answer = dev.Start("Answer");
        Thread.Sleep(300);
        dev.Cancel();
        Assert.Equal(false, Ended(answer));

        var beat = dev.Start("Beat");
        // The timer ticks on pool threads, which a two-core machine may take a while to add.
        Assert.True(SpinWait.SpinUntil(() => { lock (fake.Requests) return fake.Texts.Contains("beat\n"); }, 5000));
        dev.Cancel();
        Assert.IsType<TaskCanceledException>(Ended(beat));
        // A pause, so the fake does not take the last beat and the next request as one.
        Thread.Sleep(100);
        Assert.Equal("hi\n", Ended(dev.Start("Echo", "hi")));
    }
}
