/*
 * Drives a serial device that switches between numbered channels. Its commands come from the
 * `ProtDev_OS_WG3023` singleton. `InitProtocols` uses reflection to find that class's
 * frame-building methods and wraps each one in a `Protocol`. `SetChannel` sends the set command
 * only when the cached channel differs, then reads the channel back and caches the device's
 * answer. `GetChannel` returns that cache without asking the device, and gives -1 until a
 * read-back has stored a value.
 */
using System;
using GLib.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace GLib.Device
{
    public class DevOS_WG3023 : AbstrDev_OS
    {
        #region 构造析构
        /// <summary>
        /// The port name must be "COM" plus one or two digits, so "COM3" and "COM12" pass while
        /// "COM123" and "com3" throw before any connection is built.
        /// </summary>
        public DevOS_WG3023(string portName)
        {
            var pattern = @"^COM[\d]{1,2}$";

            if (!Regex.IsMatch(portName, pattern))
                throw new ArgumentOutOfRangeException("串口名称异常");

            var param = new SerialConnectParam(portName, 9600);
            GConnection = new SerialConnection(param);
        }

        public DevOS_WG3023(SerialConnection connection)
            : base(connection)
        {
            
        }
        #endregion

        /// <summary>
        /// Raised by `SetChannel` in place of letting communication exceptions propagate.
        /// </summary>
        public override event EventHandler<CommExceptionEventArgs> CommExceptionEvent;

        #region 通讯协议集初始化
        protected override void InitProtocols()
        {
            Protocols = new List<Protocol>();

            // Only public methods returning `List<byte>` with a `ProtocolModeAttribute` become
            // protocols. The parser is looked up by the `AnalysisName` with a single `List<byte>`
            // parameter, which picks the parser overload over the same-named frame builder. A
            // parser is attached only in `Ask` mode, and a missing `TimeoutAttribute` gives
            // `TimeSpan.Zero`.
            var moddev = from mi in typeof(ProtDev_OS_WG3023).GetMethods()
                .Select(mi => new { mi, mode = (ProtocolModeAttribute)mi.GetCustomAttribute(typeof(ProtocolModeAttribute)) })
                         where mi.mi.ReturnType == typeof(List<byte>) && mi.mode != null
                         select new
                         {
                             mi,
                             to = (TimeoutAttribute)mi.mi.GetCustomAttribute(typeof(TimeoutAttribute)),
                             ana = (AnalysisAttribute)mi.mi.GetCustomAttribute(typeof(AnalysisAttribute))
                         } into k
                let analysis = k.ana != null ? typeof(ProtDev_OS_WG3023).GetMethod(k.ana.AnalysisName,new[] { typeof(List<byte>) }) : null
                let timeout = k.to != null ? k.to.TimeoutSpan : 0
                select new Protocol(k.mi.mi.Name, k.mi.mode.ProtocolMode,
                pms => k.mi.mi.Invoke(ProtDev_OS_WG3023.GetInstance(), pms) as List<byte>,
                    analysis != null && k.mi.mode.ProtocolMode == Protocol.ProtocolMode.Ask ? (data) =>
                    {
                        // Any parser failure, including an `AnalysisException` the parser threw
                        // itself, surfaces as a new `AnalysisException` with an empty message.
                        try
                        { return analysis?.Invoke(ProtDev_OS_WG3023.GetInstance(), new object[] { data }); ;}
                        catch { throw new AnalysisException(""); }
                    } : (AnalysisDelegate)null
                    , k.to != null ? TimeSpan.FromMilliseconds(timeout) : TimeSpan.Zero
                ); ;

            Protocols = moddev.ToList();
        }
        #endregion

        #region 实现方法
        public override bool SetChannel(int channel)
        {
            if (!CheckOSParam(channel))
                return false;

            try
            {
                // Skips the set command when the cache already holds the requested channel.
                if(currentChannel!=channel)
                    base.InvokeProtocol("SetChannel", channel);
                // The read-back makes the cache follow the device, not the request, and the method
                // succeeds only when the two match.
                currentChannel = base.InvokeProtocol("GetChannel");

                return currentChannel == channel;
            }
            catch (Exception e)
            {
                // Failures are reported through the event and turned into false. The cache keeps
                // its earlier value if the read-back never completed.
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(e));

                return false;
            }
        }

        public override int? GetChannel()
        {
            return currentChannel;
        }
        #endregion

        #region Property
        /// <summary>
        /// -1 marks a channel not yet known.
        /// </summary>
        protected int currentChannel { get; set;} = -1;
        #endregion Property

        #region 函数体
        /// <summary>
        /// 检查通道参数
        /// </summary>
        protected bool CheckOSParam(int channel)
        {
            return ProtDev_OS_WG3023.GetInstance().CheckOSParam(channel);
        }
        #endregion
    }
}
