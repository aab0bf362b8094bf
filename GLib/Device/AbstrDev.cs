/*
 * Base class for a device driven over a Connection. It runs named Protocols one at a time through
 * InvokeProtocol, and each protocol's Mode picks how request and reply bytes are exchanged. Three
 * sources signal the one CommEvent that every wait loop blocks on: bytes arriving from the
 * connection (appended to receivedBytes), the interval timer (sets isElapsed) and Cancel (sets
 * isCancel). After each wake the loop checks those flags to learn the cause. A connect event marks
 * the device connected and runs the "Identify" protocol, and any other protocol also runs Identify
 * first while the device is unidentified. Subclasses fill Protocols in InitProtocols and may
 * supply IdentifyMethod.
 */
using GLib.Device.Interface;
using GLib.IO;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace GLib.Device
{
    public abstract class AbstrDev : ICommExceptionEvent, IEquatable<AbstrDev>
    {
        /// <summary>
        /// Filled by InitProtocols and searched by Name; when names repeat, List.Find returns the
        /// first match.
        /// </summary>
        protected List<Protocol> Protocols;

        private Connection gConnection;
        /// <summary>
        /// Each assignment subscribes this device to the new connection's events, so an old
        /// connection must be unsubscribed first, as Connect(Connection) does; otherwise both would
        /// feed OnConnect and OnMessageArrived. A null value throws.
        /// </summary>
        protected Connection GConnection { get => this.gConnection; set { this.gConnection = value ?? throw new ArgumentNullException(); this.gConnection.ConnectEvent += this.OnConnect; this.gConnection.MessageArrivedEvent += this.OnMessageArrived; } }

        /// <summary>
        /// Times out Ask and Accept calls and paces resends in Send mode; its Elapsed handler only
        /// raises a flag and signals CommEvent.
        /// </summary>
        protected System.Timers.Timer intervalTimer;

        /// <summary>
        /// Collects incoming bytes for the running call and is cleared when each call starts. It
        /// also serves as the lock object shared by the event thread and the calling thread.
        /// </summary>
        protected List<byte> receivedBytes;

        /// <summary>
        /// Being auto-reset, one Set releases one WaitOne and several Sets before a wait collapse
        /// into a single wake.
        /// </summary>
        protected AutoResetEvent CommEvent;

        protected bool isElapsed;

        /// <summary>
        /// Changed only by OnConnect, not by the return value of Connect.
        /// </summary>
        protected bool isConnect;

        public event EventHandler<ConnectEventArgs> ConnectEvent;

        public event EventHandler IdentifyEvent;

        bool isIdentify;
        /// <summary>
        /// IdentifyEvent fires only on a false-to-true change, so setting true again while already
        /// identified raises nothing.
        /// </summary>
        protected bool IsIdentify { get => this.isIdentify; set { if (value && !this.isIdentify) this.IdentifyEvent?.Invoke(this, new EventArgs()); this.isIdentify = value; } }

        protected bool isCancel;

        /// <summary>
        /// Marks a call in progress; other callers poll on it inside InvokeProtocol, and Cancel
        /// acts only while it is set.
        /// </summary>
        protected bool isRunning;

        private readonly object invokeLock = new object();

        /// <summary>
        /// Handed to the "Identify" protocol as its only parameter, both from OnConnect and before
        /// the first other protocol runs.
        /// </summary>
        protected Func<List<byte>, bool> IdentifyMethod;

        /// <summary>
        /// The connection is assigned before InitProtocols, so a subclass's InitProtocols may not
        /// read the connection's state yet. It does run before the subclass constructor body, so
        /// fields set there are not yet available.
        /// </summary>
        protected AbstrDev(Connection connection)
        {
            this.GConnection = connection;
            this.InitProtocols();
            this.SetIdentifyMethod();
            this.intervalTimer = new System.Timers.Timer();
            // One-shot for Ask; the Send and Accept modes switch it to AutoReset and stop it when
            // they end.
            this.intervalTimer.AutoReset = false;
            this.intervalTimer.Elapsed += this.TimerElapsed;
            this.receivedBytes = new List<byte>();
            this.CommEvent = new AutoResetEvent(false);
        }

        /// <summary>
        /// Leaves the connection unset. Connect(Connection) is the way to attach one later, and it
        /// skips the unsubscribe step when none is set.
        /// </summary>
        protected AbstrDev()
        {
            this.InitProtocols();
            this.SetIdentifyMethod();
            this.intervalTimer = new System.Timers.Timer();
            this.intervalTimer.AutoReset = false;
            this.intervalTimer.Elapsed += this.TimerElapsed;
            this.receivedBytes = new List<byte>();
            this.CommEvent = new AutoResetEvent(false);
        }

        protected abstract void InitProtocols();

        /// <summary>
        /// The base constructors call this with no argument, so IdentifyMethod starts as null until
        /// a subclass supplies one.
        /// </summary>
        protected virtual void SetIdentifyMethod(Func<List<byte>, bool> identify = null)
        {
            this.IdentifyMethod = identify;
        }

        /// <summary>
        /// Returns the connection's own result; isConnect follows later, when the connection raises
        /// its connect event.
        /// </summary>
        public bool Connect()
        {
            return this.GConnection.Connect();
        }

        /// <summary>
        /// The old connection is detached and disconnected before the new one is attached, so only
        /// the new connection reaches this device's handlers.
        /// </summary>
        public bool Connect(Connection connection)
        {
            if (this.GConnection != null)
            {
                this.GConnection.ConnectEvent -= this.OnConnect;
                this.GConnection.MessageArrivedEvent -= this.OnMessageArrived;
                this.GConnection.DisConnect();
            }

            this.GConnection = connection;

            return this.GConnection.Connect();
        }

        public void DisConnect()
        {
            this.GConnection.DisConnect();
        }

        /// <summary>
        /// Only takes effect while a call is running, and wakes its wait; a Cancel with nothing
        /// running is dropped rather than cancelling the next call.
        /// </summary>
        public void Cancel()
        {
            if (this.isRunning)
            {
                this.isCancel = true;
                this.CommEvent.Set();
            }
        }

        public bool IsConnect()
        {
            return this.isConnect;
        }

        public bool IsIdentity()
        {
            return this.IsIdentify;
        }

        /// <summary>
        /// When no protocol has the name, Find yields null, which the overload below rejects with
        /// ArgumentNullException.
        /// </summary>
        protected dynamic InvokeProtocol(string protocolName, params object[] pms)
        {
            var protocol = this.Protocols.Find(x => x.Name == protocolName);

            return this.InvokeProtocol(protocol, pms);
        }

        /// <summary>
        /// The result depends on the mode: Ask and Accept return the protocol's parsed reply.
        /// Answer returns true after replying and false when cancelled. Send returns true after a
        /// single write and otherwise runs until cancelled. Timeouts, cancellation, write errors
        /// and parse errors surface as exceptions, and isRunning is cleared on each of those exits.
        /// </summary>
        protected dynamic InvokeProtocol(Protocol protocol, params object[] pms)
        {
            if (protocol == null)
                throw new ArgumentNullException("协议没有定义");

            if (!this.isConnect)
                throw new BreakConnectException("未连接");

            // Polls every 50 ms until the previous call finishes; there is no upper bound on this
            // wait. The lock makes the wait and the claim of isRunning one step for other threads;
            // the nested Identify call below re-enters it on this thread.
            lock (this.invokeLock)
            {
                while (this.isRunning)
                    Thread.Sleep(50);

                // Before any protocol other than Identify runs while the device is unidentified,
                // it identifies the device by a nested call on this thread. isRunning is still
                // false at that point, so the nested call passes the wait above and clears
                // isRunning itself when it ends. Any failure there is rethrown as
                // UnIdentifyException.
                if (protocol.Name != "Identify" && !this.IsIdentify)
                {
                    try
                    {
                        this.IsIdentify = (bool)this.InvokeProtocol("Identify", this.IdentifyMethod);
                    }
                    catch (Exception e)
                    {
                        throw new UnIdentifyException("连接的设备无法验证型号:" + e.Message);
                    }
                }

                this.isRunning = true;
            }

            // Clearing after claiming the call keeps bytes left over from earlier traffic from
            // being parsed as this call's reply.
            lock (this.receivedBytes)
                this.receivedBytes.Clear();

            switch (protocol.Mode)
            {
                case Protocol.ProtocolMode.Ask:
                    {
                        this.isRunning = true;

                        var sendBytes = new List<byte>();

                        try
                        {
                            sendBytes = protocol.Order(pms);

                            this.gConnection.Write(sendBytes);
                        }
                        catch (Exception e)
                        {
                            this.isRunning = false;

                            throw e;
                        }

                        this.isElapsed = false;

                        // Timer.Interval is in milliseconds, matching the unit shown in the
                        // timeout message.
                        this.intervalTimer.Interval = protocol.Timespan;
                        this.intervalTimer.AutoReset = false;

                        this.intervalTimer.Start();

                        while (true)
                        {
                            // Wakes on incoming bytes, a timer tick or Cancel. A timeout is
                            // checked before a cancel, so when both are pending the call ends with
                            // TimeoutException.
                            this.CommEvent.WaitOne();

                            if (this.isElapsed)
                            {
                                this.isRunning = false;

                                throw new TimeoutException($"超时：{protocol.Timespan}ms内未返回符合协议的消息");
                            }
                            else if(this.isCancel)
                            {
                                this.intervalTimer.Stop();
                                this.isCancel = false;
                                this.isRunning = false;

                                throw new TaskCanceledException("任务被手动取消");
                            }

                            try
                            {
                                // The short pause lets more pieces of a reply split across several
                                // messages reach the buffer before it is copied.
                                Thread.Sleep(50);

                                // A wake with nothing buffered, such as a leftover signal from
                                // bytes that arrived before the clear above, goes back to waiting.
                                if (this.receivedBytes.Count == 0)
                                    continue;

                                // The analysis works on a snapshot, so OnMessageArrived can keep
                                // appending while it runs.
                                var received = this.CopyReceivedBytes();
                                // Running the analysis through Task.Run and Wait wraps its
                                // exceptions in AggregateException, which the catch below unwraps.
                                var tsk = Task.Run(() => protocol.AnalysisResult(received));

                                tsk.Wait();

                                // Close stops the timer; the next call's Interval and Start run it
                                // again.
                                this.intervalTimer.Close();

                                // Holding isRunning for 100 ms more means a waiting caller's next
                                // command goes out at least that long after this reply.
                                Thread.Sleep(100);

                                this.isRunning = false;

                                return tsk.Result;

                            }
                            catch (AggregateException aggreEx)
                            {
                                // An AnalysisException means the bytes so far do not form a valid
                                // reply. The buffer is kept, so the next snapshot holds these
                                // bytes plus whatever arrives next.
                                if (aggreEx.InnerException is AnalysisException)
                                    continue;

                                this.intervalTimer.Stop();
                                this.isRunning = false;

                                throw aggreEx.InnerException;
                            }
                        }
                    }
                // Listens with no timeout for an incoming message that parses, then sends the
                // protocol's reply. A cancel ends the wait with false instead of an exception.
                case Protocol.ProtocolMode.Answer:
                    {
                        this.isRunning = true;

                        while (true)
                        {
                            this.CommEvent.WaitOne();

                            if(this.isCancel)
                            {
                                this.isCancel = false;
                                this.isRunning = false;

                                return false;
                            }

                            try
                            {
                                protocol.AnalysisResult(this.CopyReceivedBytes());
                            }
                            catch(AnalysisException)
                            {
                                // Unparsable input keeps the wait going; any other exception from
                                // the analysis ends the call.
                                continue;
                            }
                            catch
                            {
                                this.isRunning = false;

                                throw;
                            }
                            break;
                        }

                        Thread.Sleep(100);

                        try
                        {
                            this.gConnection.Write(protocol.Order(pms));

                            this.isRunning = false;

                            return true;

                        }
                        catch (Exception ex)
                        {
                            this.isRunning = false;

                            throw ex;
                        }
                    }
                // With a nonzero Timespan the command is resent on every timer tick until
                // cancelled; this loop exits only by exception. isRunning stays set while it runs,
                // so Cancel reaches it.
                case Protocol.ProtocolMode.Send:
                    {
                        // A zero Timespan means a single write, done by the code after this block.
                        if(protocol.Timespan != 0)
                        {
                            // For example, with a Timespan of 1000 the first write happens at the
                            // first tick, one second after the call starts, not at once.
                            this.isElapsed = false;
                            this.intervalTimer.Interval = protocol.Timespan;
                            this.intervalTimer.AutoReset = true;
                            this.intervalTimer.Start();

                            while(true)
                            {
                                this.CommEvent.WaitOne();

                                if(this.isCancel)
                                {
                                    this.intervalTimer.Stop();
                                    this.isCancel = false;
                                    this.isRunning = false;

                                    throw new TaskCanceledException("任务被手动取消");
                                }

                                if(this.isElapsed)
                                {
                                    try
                                    {
                                        this.isRunning = true;
                                        this.gConnection.Write(protocol.Order(pms));
                                    }
                                    catch(Exception ex)
                                    {
                                        this.intervalTimer.Stop();
                                        this.isRunning = false;

                                        throw ex;
                                    }
                                }
                            }
                        }

                        try
                        {
                            this.gConnection.Write(protocol.Order(pms));

                            this.isRunning = false;

                            return true;

                        }
                        catch (Exception ex)
                        {
                            this.isRunning = false;

                            throw ex;
                        }
                    }
                // Waits up to Timespan for buffered bytes that parse. The first tick ends the call
                // even though the timer repeats.
                case Protocol.ProtocolMode.Accept:
                    {
                        this.isRunning = true;

                        this.isElapsed = false;

                        this.intervalTimer.Interval = protocol.Timespan;
                        this.intervalTimer.AutoReset = true;

                        this.intervalTimer.Start();

                        while (true)
                        {
                            this.CommEvent.WaitOne();

                            if (this.isElapsed)
                            {
                                this.intervalTimer.Stop();
                                this.isRunning = false;

                                throw new TimeoutException($"超时：{protocol.Timespan}ms内未返回符合协议的消息");
                            }
                            else if (this.isCancel)
                            {
                                this.intervalTimer.Stop();
                                this.isCancel = false;
                                this.isRunning = false;

                                throw new TaskCanceledException("任务被手动取消");
                            }

                            try
                            {
                                var tsk = protocol.AnalysisResult(this.CopyReceivedBytes());

                                this.intervalTimer.Stop();
                                this.isRunning = false;

                                return tsk;
                            }
                            catch
                            {
                                // Any exception from the analysis, not only AnalysisException, is
                                // treated as "not yet a full message" and the wait continues.
                                continue;
                            }
                        }
                    }
                // Reached for a Mode value that none of the cases above handles; isRunning is
                // released before throwing.
                default:
                    {
                        this.isRunning = false;

                        throw new ArgumentNullException("协议没有定义");
                    }
            }
        }

        /// <summary>
        /// Runs on the connection's thread; the lock keeps the append from overlapping the clear
        /// and copy done on the calling thread. It signals even when no call is waiting, leaving
        /// CommEvent set for the next wait.
        /// </summary>
        private void OnMessageArrived(object sender, MessageArrivedEventArgs e)
        {
            lock (this.receivedBytes)
                this.receivedBytes.AddRange(e.Buff);

            this.CommEvent.Set();
        }

        private List<byte> CopyReceivedBytes()
        {
            lock (this.receivedBytes)
                return new List<byte>(this.receivedBytes);
        }

        /// <summary>
        /// Repeated connect or disconnect events are ignored by the isConnect checks. isConnect is
        /// set before Identify runs because InvokeProtocol refuses to run while the device is not
        /// connected.
        /// </summary>
        private void OnConnect(object sender, ConnectEventArgs e)
        {
            if(e.IsConnect)
            {
                if (this.isConnect)
                    return;

                this.isConnect = true;

                this.ConnectEvent?.Invoke(this, e);

                try
                {
                    this.IsIdentify = (bool)this.InvokeProtocol("Identify", this.IdentifyMethod);
                }
                catch (Exception)
                {
                    // A device that cannot be identified is disconnected, which in turn should
                    // arrive back here as a disconnect event.
                    this.IsIdentify = false;

                    this.DisConnect();
                }
            }
            else
            {
                // Clearing isConnect first makes any new InvokeProtocol call fail right away. The
                // Cancel that follows only reaches a call that is already running.
                if (!this.isConnect)
                    return;

                this.isConnect = false;

                this.ConnectEvent?.Invoke(this, e);

                this.IsIdentify = false;

                // Wakes a pending wait, which then ends as cancelled.
                this.Cancel();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread; the invoking thread reads isElapsed after CommEvent wakes
        /// it.
        /// </summary>
        private void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            this.isElapsed = true;

            this.CommEvent.Set();
        }

        public abstract event EventHandler<CommExceptionEventArgs> CommExceptionEvent;

        /// <summary>
        /// Equality goes by connection, so two device objects on equal connections are equal. Two
        /// devices that both lack a connection also compare equal.
        /// </summary>
        public bool Equals(AbstrDev other)
        {
            if (other == null)
                return false;

            return Equals(this.GConnection, other?.GConnection);
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as AbstrDev);
        }

        public override int GetHashCode()
        {
            // Follows Equals: devices on equal connections hash alike.
            return this.GConnection?.GetHashCode() ?? 0;
        }
    }
}
