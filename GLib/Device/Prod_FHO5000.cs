/*
 * Drives an FHO5000 unit as an optical power meter over a serial connection. InitProtocols builds
 * the Protocols list by reflecting over the public methods of the ProtProd_FHO5000 singleton, so
 * each protocol name is a method name and each command is that method's List<byte> result.
 * SetRatio and GetPower call these protocols by name through InvokeProtocol and check wavelength
 * strings against the singleton's OPMWavelengthArr. Failures are reported through
 * CommExceptionEvent and returned as false or null rather than thrown.
 */
using GLib.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace GLib.Device
{
    /// <summary>
    /// FHO5000设备 作为测试者
    /// </summary>
    public class Prod_FHO5000 : AbstrDev, IDev_OPM
    {
        /// <summary>
        /// 通过传入串口连接 构造
        /// </summary>
        /// <param name="connection"></param>
        public Prod_FHO5000(SerialConnection connection) : base(connection) { }

        /// <summary>
        /// 通讯异常
        /// </summary>
        public override event EventHandler<CommExceptionEventArgs> CommExceptionEvent;

        /// <summary>
        /// Accepts the wavelengths of the protocol class's OPMWavelengthArr.
        /// </summary>
        private readonly Func<string, bool> verifyWavelength = wavelength =>
            int.TryParse(wavelength, out int value) && ProtProd_FHO5000.GetInstance().OPMWavelengthArr.Contains(value);

        /// <summary>
        /// 构造协议列表
        /// </summary>
        protected override void InitProtocols()
        {
            // Starts from an empty list so that Protocols is not left null while the query below
            // is built; the query itself runs only at ToList.
            Protocols = new List<Protocol>();
            // Only public methods that return List<byte> and carry a ProtocolModeAttribute become
            // protocols; each later projection adds one more piece, first the analysis attribute
            // and then the timeout.
            var protocols =
                from d in (from mi in typeof(ProtProd_FHO5000).GetMethods() select new { mi, mode = mi.GetCustomAttribute<ProtocolModeAttribute>() })
                where d.mi.ReturnType == typeof(List<byte>) && d.mode != null
                select new
                {
                    d.mi,
                    analysis = (AnalysisAttribute)d.mi.GetCustomAttribute(typeof(AnalysisAttribute)),
                    d.mode
                } into d
                select new
                {
                    d.mi,
                    d.mode,
                    d.analysis,
                    timeout = (TimeoutAttribute)d.mi.GetCustomAttribute(typeof(TimeoutAttribute))
                } into d
                select new
                {
                    // The analysis method is looked up by the attribute's name and must take
                    // exactly one List<byte> parameter; if no method matches, the value is null
                    // and the protocol gets no analyzer.
                    d.mi,
                    d.mode,
                    analysisMIo = d.analysis != null ? typeof(ProtProd_FHO5000).GetMethod(d.analysis.AnalysisName, new Type[] { typeof(List<byte>) }) : null, d.timeout
                } into d
                select new
                {
                    // The timeout is read as milliseconds; without a TimeoutAttribute the protocol
                    // gets TimeSpan.Zero.
                    d.mi,
                    d.mode,
                    d.analysisMIo,
                    d.timeout,
                    to = d.timeout != null ? d.timeout.TimeoutSpan : 0
                } into d
                select new Protocol(
                    d.mi.Name,
                    d.mode.ProtocolMode,
                    new OrderDelegate(
                        (object[] pms) => d.mi.Invoke(ProtProd_FHO5000.GetInstance(), pms) as List<byte>),
                    d.analysisMIo != null && d.mode.ProtocolMode == Protocol.ProtocolMode.Ask ?
                    new AnalysisDelegate(
                        (List<byte> data) =>
                        {
                            // An analyzer is attached only in ProtocolMode.Ask. In any other mode
                            // the analysis attribute is ignored.
                            try
                            {
                                return d.analysisMIo?.Invoke(ProtProd_FHO5000.GetInstance(), new object[] { data });
                            }
                            catch
                            {
                                // Whatever the analysis method throws, including the reflection
                                // wrapper from Invoke, is replaced by an AnalysisException with an
                                // empty message.
                                throw new AnalysisException("");
                            }
                        })
                        : null,
                    d.timeout != null ? TimeSpan.FromMilliseconds(d.to) : TimeSpan.Zero);
            Protocols = protocols.ToList();
        }

        /// <summary>
        /// 设置输出比例
        /// </summary>
        /// <param name="wavelength"></param>
        /// <param name="power"></param>
        /// <returns></returns>
        public bool SetRatio(string wavelength, double power)
        {
            try
            {
                // If any step throws, the later steps are not sent, but ExitSetMode still is. The
                // caller then only sees false.
                InvokeProtocol("EnterSetMode", null);
                // This waits one second after EnterSetMode before the wavelength and ratio are sent.
                Task.Delay(1000).Wait();
                // verifyWavelength accepts "1550" but rejects "1551" or "abc", because the text
                // must parse as an int that appears in OPMWavelengthArr.
                InvokeProtocol("SetWavelength", wavelength, verifyWavelength);
                InvokeProtocol("SetRatio", power);
                InvokeProtocol("ExitSetMode", null);
                return true;
            }
            catch (Exception e)
            {
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(e));
                // Exceptions from this second ExitSetMode are swallowed, so the method still
                // returns false and only the first error reaches the event.
                try { InvokeProtocol("ExitSetMode", null); } catch { }
                return false;
            }
        }

        /// <summary>
        /// 获取功率
        /// </summary>
        /// <param name="wavelength"></param>
        /// <param name="channel"></param>
        /// <returns></returns>
        public double? GetPower(string wavelength, int channel = 0)
        {
            try
            {
                // Any exception is reported through the event and turned into null, so a null
                // result means failure rather than a reading.
                return InvokeProtocol("GetPower", wavelength, verifyWavelength);
            }
            catch (Exception e)
            {
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(e));
                return null;
            }
        }
    }
}
