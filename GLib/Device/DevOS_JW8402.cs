/*
 * Drives a channel-switching device over a serial connection, with commands built by reflection
 * over the ProtDev_OS_JW8402 singleton. Each public method there that returns List<byte> and
 * carries a ProtocolModeAttribute becomes a Protocol. Its parser is found by the AnalysisAttribute
 * name and its timeout comes from TimeoutAttribute. Replies are decoded as UTF-8 and must contain
 * the "<AD01_OK>" token, or else an AnalysisException is thrown. SetChannel range-checks the
 * channel, sends the command through the inherited InvokeProtocol and caches the channel only
 * after success.
 */
using GLib.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace GLib.Device
{

   public class DevOS_JW8402 : AbstrDev_OS
    {

        public DevOS_JW8402(SerialConnection connection) : base(connection)
        {
            
        }

        public override event EventHandler<CommExceptionEventArgs> CommExceptionEvent;
        protected override void InitProtocols()
        {
            Protocols = new List<Protocol>();
            // The parser lookup asks for a single List<byte> parameter, which picks the
            // bool-returning overload and not the command builder of the same name. A parser is
            // attached only in Ask mode, and a missing TimeoutAttribute gives TimeSpan.Zero.
            var myProtocols = from m in typeof(ProtDev_OS_JW8402).GetMethods()
                              let mode = m.GetCustomAttribute(typeof(ProtocolModeAttribute)) as ProtocolModeAttribute
                              where m.ReturnType == typeof(List<byte>) && mode != null
                              let analysis = m.GetCustomAttribute(typeof(AnalysisAttribute)) as AnalysisAttribute
                              let to = m.GetCustomAttribute(typeof(TimeoutAttribute)) as TimeoutAttribute
                              let ana = analysis != null ? typeof(ProtDev_OS_JW8402).GetMethod(analysis.AnalysisName, new Type[] { typeof(List<byte>) }) : null
                              let timeout = to != null ? to.TimeoutSpan : 0
                              select new Protocol(m.Name, mode.ProtocolMode, (pms) => m.Invoke(ProtDev_OS_JW8402.GetInstance(), pms) as List<byte>,
                                   ana != null && mode.ProtocolMode == Protocol.ProtocolMode.Ask ?
                                    new AnalysisDelegate((data) =>
                                    {
                                        // Reflection wraps a parser's exception in
                                        // TargetInvocationException, and this catch replaces any
                                        // such failure with an AnalysisException whose message is
                                        // empty.
                                        try
                                        {
                                            return ana?.Invoke(ProtDev_OS_JW8402.GetInstance(), new object[] { data });
                                        }
                                        catch
                                        {
                                            throw new AnalysisException("");
                                        }
                                    }) : null,
                                   to != null ? TimeSpan.FromMilliseconds(timeout) : TimeSpan.Zero);
            // The built list replaces the empty one assigned at the start.
            Protocols = myProtocols.ToList();
        }


        /// <summary>
        /// 设置OS通道
        /// </summary>
        /// <param name="channel">通道值</param>
        public override bool SetChannel(int channel)
        {
            // The range check sits outside the try, so an invalid channel reaches the caller as an
            // exception instead of a false result or a CommExceptionEvent.
            if (!CheckOSParam(channel))
            {
                throw new ArgumentOutOfRangeException(nameof(channel), "通道号超出范围");
            }
            try
            {
                // The command is skipped when the cached channel already matches, so the cache
                // must follow the device; it starts unknown (-1), so a first request always sends.
                if (currentChannel != channel)
                {
                    // For example, with the cache at -1, a request for 3 sends "<AD01_S_03>" and
                    // caches 3 on success, and a second request for 3 returns true without
                    // sending.
                    if (InvokeProtocol("SetChannel", new object[] { channel }))
                    {
                        this.currentChannel = channel;
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                // A failure during the exchange is reported through the event and turned into
                // false, and the cached channel keeps its previous value.
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(ex));
                return false;
            }
        }

        /// <summary>
        /// 现在通道
        /// </summary>
        protected int currentChannel { get; set; } = -1;

        /// <summary>
        /// 检查OS参数
        /// </summary>
        /// <param name="channel">通道号</param>
        /// <returns>是否有效</returns>
        protected bool CheckOSParam(int channel)
        {
            return ProtDev_OS_JW8402.GetInstance().CheckOSParam(channel);
        }

        /// <summary>
        /// 获取通道
        /// </summary>
        /// <returns></returns>
        public override int? GetChannel()
        {
            // Returns -1 until a SetChannel succeeds and never returns null here.
            return currentChannel;
        }
    }

    public class ProtDev_OS_JW8402 : IProtDev
    {
        /// <summary>
        /// The instance is created on the first GetInstance call and then reused, so every device
        /// shares it, including IdentifyMethod.
        /// </summary>
        private static ProtDev_OS_JW8402 instance;
        private ProtDev_OS_JW8402()
        {

        }

        public static ProtDev_OS_JW8402 GetInstance()
        {
            if (instance != null)
            {
                return instance;
            }
            instance = new ProtDev_OS_JW8402();
            return instance;
        }

        /// <summary>
        /// This callback is set by the Identify command builder and read by the Identify parser, so
        /// the builder must run before its reply is parsed.
        /// </summary>
        public Func<List<byte>, bool> IdentifyMethod { get; set; }
        /// <summary>
        /// 设备识别指令
        /// </summary>
        /// <param name="identify">识别方法</param>
        /// <returns>设备的识别指令</returns>
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Timeout(1000)]
        [Analysis(nameof(Identify))]
        public List<byte> Identify(Func<List<byte>, bool> identify)
        {
            IdentifyMethod = identify;
            return Encoding.UTF8.GetBytes("<AD01_S_01>").ToList();
        }

        /// <summary>
        /// When a callback is set, its result alone decides, and a false result falls through to
        /// the throw. Without a callback, the reply passes if its UTF-8 text contains
        /// "&lt;AD01_OK&gt;" anywhere. Any exception is swallowed and ends in the same
        /// AnalysisException.
        /// </summary>
        public bool Identify(List<byte> data)
        {
            try
            {
                if (IdentifyMethod != null)
                {
                    if (IdentifyMethod(data))
                    {
                        return true;
                    }
                }
                else
                {
                    var pms1 = new byte[data.Count];
                    var pms2 = new byte[data.Count];
                    data.CopyTo(pms1, 0);
                    data.ToArray();
                    var s = data.ToArray();
                    var ss = Encoding.UTF8.GetString(s);
                    var r = "<AD01_OK>";
                    if (System.Text.RegularExpressions.Regex.IsMatch(ss, r))
                    {
                        return true;
                    }

                }
            }
            catch { }
            throw new AnalysisException($@"Identify Error: {data}");
        }

        /// <summary>
        /// 设置OS通道
        /// </summary>
        /// <param name="channel">通道值</param>
        /// <returns>通道设置指令</returns>
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Timeout(1000)]
        [Analysis(nameof(SetChannel))]
        public List<byte> SetChannel(int channel)
        {
            // A "0" is prefixed to the channel, so channel 3 gives "<AD01_S_03>". Within the
            // checked range of 0 to 8 this always produces two digits.
            return Encoding.UTF8.GetBytes($"<AD01_S_0{channel}>").ToList();
        }

        /// <summary>
        /// Uses the same "&lt;AD01_OK&gt;" containment test as the Identify parser without a
        /// callback.
        /// </summary>
        public bool SetChannel(List<byte> data)
        {
            try
            {
                var pms1 = new byte[data.Count];
                var pms2 = new byte[data.Count];
                data.CopyTo(pms1, 0);
                data.ToArray();
                var s = data.ToArray();
                var ss = Encoding.UTF8.GetString(s);
                var r = "<AD01_OK>";
                if (System.Text.RegularExpressions.Regex.IsMatch(ss, r))
                {
                    return true;
                }
            }
            catch { }
            throw new AnalysisException($@"Identify Error: {data}");
        }

        public bool CheckOSParam(int channel)
        {
            // Both bounds are inclusive, which allows nine channel values.
            return channel >= 0 && channel <= 8;
        }
    }
}
