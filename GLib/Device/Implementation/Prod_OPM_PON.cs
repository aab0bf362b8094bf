/*
 * Drives an optical power meter for PON wavelengths by calling named protocols that are built by
 * reflection over ProtProd_OPM_PON. Each constructor sets a connection, a wavelength check, and an
 * identify step that runs the parser of the protocol named "Identify". Public methods look up
 * protocols by name through InvokeProtocol. On any exception they raise CommExceptionEvent and
 * return null or false instead of throwing. InitProtocols fills Protocols, and every lookup by
 * name depends on that list.
 */
using GLib.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace GLib.Device.Implementation
{
    public class Prod_OPM_PON : Prod_AbOPM
    {
        /// <summary>
        /// Passed with the wavelength to InvokeProtocol and replaceable by callers; the default
        /// returns true only for a whole-number string in the fixed list, so "1310" passes while
        /// "1310.0" or "1300" fails.
        /// </summary>
        public Func<string, bool> VerifyWavelength;

        public Prod_OPM_PON(string portName)
        {
            // Only "COM" plus one or two digits matches, so "COM3" and "COM12" pass while "COM100"
            // or "com3" throw before any connection is created.
            string pattern = @"^COM[\d]{1,2}$";
            if (!Regex.IsMatch(portName, pattern))
            {
                throw new ArgumentOutOfRangeException("串口名称异常");
            }
            GConnection = new SerialConnection(new SerialConnectParam(portName, 9600, 0));
            VerifyWavelength = (wavelength) => 
            {
                int[] availableWavelengths = new int[] { 1270, 1310, 1490, 1550, 1577 };
                if (int.TryParse(wavelength, out int wl) && availableWavelengths.Contains(wl))
                {
                    return true;
                }
                return false;
            };
            // First throws InvalidOperationException when no protocol is named "Identify", and the
            // parser result must be a boolean for the cast to succeed.
            SetIdentifyMethod((List<byte> data) => (bool)Protocols.First(x => x.Name == "Identify").AnalysisResult(data));
        }
        /// <summary>
        /// Uses a caller-supplied connection instead of opening a serial port; the wavelength list
        /// and identify step are the same as in the port-name constructor.
        /// </summary>
        public Prod_OPM_PON(Connection connection) : base(connection)
        {
            VerifyWavelength = (wavelength) =>
            {
                int[] availableWavelengths = new int[] { 1270, 1310, 1490, 1550, 1577 };
                if (int.TryParse(wavelength, out int wl) && availableWavelengths.Contains(wl))
                {
                    return true;
                }
                return false;
            };
            SetIdentifyMethod((List<byte> data) => (bool)Protocols.First(x => x.Name == "Identify").AnalysisResult(data));
        }

        /// <summary>
        /// Every public method raises this with the caught exception instead of letting it
        /// propagate.
        /// </summary>
        public override event EventHandler<CommExceptionEventArgs> CommExceptionEvent;

        public override double? GetPower(string wavelength)
        {
            try
            {
                return InvokeProtocol(nameof(GetPower), wavelength, VerifyWavelength);
            }
            catch (Exception ex)
            {
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(ex));
                return null;
            }
        }

        /// <summary>
        /// The channel argument is ignored, so every channel reads the same single-channel power.
        /// </summary>
        public override double? GetPower(string wavelength, int channel = 0)
        {
            return GetPower(wavelength);
        }

        /// <summary>
        /// Null means the read failed, which keeps it distinct from a real count of zero.
        /// </summary>
        public int? GetHistoryCount()
        {
            try
            {
                return InvokeProtocol(nameof(GetHistoryCount));
            }
            catch (Exception ex)
            {
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(ex));
                return null;
            }
        }

        public override bool SetLinear(string wavelength, int level, double power, bool isLevelFirstPoint = false, bool isTotalFinalPoint = false)
        {
            try
            {
                // A level takes two calls: the first point enters set mode, the second leaves it,
                // saving first when it is the final point of the whole calibration.
                if (isLevelFirstPoint)
                {
                    InvokeProtocol("EnterSetMode");
                }
                InvokeProtocol("SetWavelength", wavelength, VerifyWavelength);
                InvokeProtocol("SetLevel", level);
                // The point index is 1 for the first point of a level and 2 otherwise, so a call
                // with isLevelFirstPoint true followed by one with false sends points 1 and 2.
                InvokeProtocol("SetLinearPoint", isLevelFirstPoint ? 1 : 2, power);
                if (!isLevelFirstPoint)
                {
                    if (isTotalFinalPoint)
                    {
                        InvokeProtocol("CalSave");
                    }
                    InvokeProtocol("ExitSetMode");
                }
                return true;
            }
            catch (Exception ex)
            {
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(ex));
                // A failed second point still leaves set mode, without saving.
                if (!isLevelFirstPoint)
                {
                    // An error from leaving set mode is swallowed, so the original failure stays
                    // the one reported and the method still returns false.
                    try { InvokeProtocol("ExitSetMode"); } catch { }
                }
                return false;
            }
        }

        public override bool SetRatio(string wavelength, double actuallyPower)
        {
            try
            {
                // The wavelength is set first so the ratio applies to it; if SetWavelength throws,
                // the ratio command is never sent.
                InvokeProtocol("SetWavelength", wavelength, VerifyWavelength);
                InvokeProtocol(nameof(SetRatio), actuallyPower);
                return true;
            }
            catch (Exception ex)
            {
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(ex));
                return false;
            }
        }

        public override bool WipeRatio()
        {
            try
            {
                return InvokeProtocol(nameof(WipeRatio));
            }
            catch (Exception ex)
            {
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(ex));
                return false;
            }
        }

        public override bool WipeEEPROM()
        {
            try
            {
                return InvokeProtocol(nameof(WipeEEPROM));
            }
            catch (Exception ex)
            {
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(ex));
                return false;
            }
        }

        /// <summary>
        /// Registers one Protocol for each public ProtProd_OPM_PON method that returns
        /// List&lt;byte&gt;, carries ProtocolModeAttribute and lacks FuncDisableAttribute. The
        /// method name becomes the protocol name, and the sender invokes it on the GetInstance
        /// singleton. A TimeoutAttribute gives a timeout in milliseconds; without one the timeout
        /// is TimeSpan.Zero.
        /// </summary>
        protected override void InitProtocols()
        {
            Protocols = new List<Protocol>();
            //约定：
            //不需要在组态货代理类中定义的方法，请在方法上打上FuncDisable注解。
            //方法中返回值为List<byte>类型，是发送、接收字节流的结果。
            var funcs = typeof(ProtProd_OPM_PON).GetMethods()
                .Select(mi => new { mi, mode = (ProtocolModeAttribute)mi.GetCustomAttribute(typeof(ProtocolModeAttribute)) })
                .Select(d => new { d, dis = (FuncDisableAttribute)d.mi.GetCustomAttribute(typeof(FuncDisableAttribute)) })
                .Where(d => d.d.mi.ReturnType == typeof(List<byte>)
                && d.d.mode != null && d.dis == null)
                .Select(d => new { d, ana = (AnalysisAttribute)d.d.mi.GetCustomAttribute(typeof(AnalysisAttribute)) })
                .Select(d => new { d, to = (TimeoutAttribute)d.d.d.mi.GetCustomAttribute(typeof(TimeoutAttribute)) })
                .Select(d => new { se = d, analysis = d.d.ana != null ? typeof(ProtProd_OPM_PON).GetMethod(d.d.ana.AnalysisName, new[] { typeof(List<byte>) }) : null })
                .Select(d => new { se = d, timeout = d.se.to != null ? d.se.to.TimeoutSpan : 0 })
                .Select(d => new Protocol(
                    d.se.se.d.d.d.mi.Name,
                    d.se.se.d.d.d.mode.ProtocolMode,
                    pms => d.se.se.d.d.d.mi.Invoke(ProtProd_OPM_PON.GetInstance(), pms) as List<byte>,
                    d.se.analysis != null && d.se.se.d.d.d.mode.ProtocolMode == Protocol.ProtocolMode.Ask ? data =>
                    {
                        // An analysis parser is attached only to Ask-mode methods whose
                        // Analysis attribute names a method taking List<byte>; a parser failure is
                        // rethrown as AnalysisException carrying the parser's own message.
                        try
                        {
                            return d.se.analysis?.Invoke(ProtProd_OPM_PON.GetInstance(), new object[] { data });
                        }
                        catch (Exception ex)
                        {
                            // Reflection wraps a parser's exception in TargetInvocationException,
                            // so the inner message is preferred whenever one exists.
                            throw new AnalysisException((ex.InnerException ?? ex).Message);
                        }
                    }
                    : (AnalysisDelegate)null,
                    d.se.se.to != null ? TimeSpan.FromMilliseconds(d.timeout) : TimeSpan.Zero
                    ));
            // ToList runs the reflection query here and replaces the empty list assigned at the
            // start.
            Protocols = funcs.ToList();
        }
    }
}
