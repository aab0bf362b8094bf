/*
 * Drives a serial optical power meter by sending named protocol commands and turning failures into
 * events and return values. The constructors set up the connection, a wavelength check that
 * accepts a fixed list of values, and an identify hook that runs the "Identify" protocol's parser.
 * InitProtocols builds that protocol list by reflection over ProtProd_OPM_Gen, and every operation
 * then calls InvokeProtocol by name. Wavelength changes go through TrySetWavelength, which
 * remembers the last confirmed value in currentWavelength so repeat requests send nothing.
 * Calibration steps are bracketed by EnterSetMode and ExitSetMode, and only ExitSetMode(true)
 * saves to EEPROM.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Reflection;
using System.Text.RegularExpressions;

namespace GLib.Device
{
    /// <summary>
    /// 通用OPM系列产品类（支持 21C-A24 V2,METER-A24 V2,EDFA-A24 V2,ASE-CLS
    /// </summary>
    public class Prod_OPM_Gen : Prod_AbOPM, IProd_StringProtocol
    {
		
        /// <summary>
        /// 验证是否可设置的波长
        /// </summary>
        public Func<string, bool> VerifyWavelength;

        /// <summary>
        /// The public operations below catch exceptions, raise this event, and return false, null
        /// or default instead of throwing; with no subscriber the failure detail is lost.
        /// </summary>
        public override event EventHandler<CommExceptionEventArgs> CommExceptionEvent;

        /// <summary>
        /// Last wavelength confirmed by readback; it starts null, so the first request for a
        /// non-null wavelength always sends the command.
        /// </summary>
        protected string currentWavelength;

        /// <summary>
        /// Milliseconds to block after a real wavelength change; the default 1000 pauses one
        /// second, and 0 removes the wait.
        /// </summary>
        public int WAVEDELAY = 1000;

        /// <summary>
        /// 初始化通用OPM系列产品类
        /// </summary>
        /// <param name="portName">串口号</param>
        public Prod_OPM_Gen(string portName) : base()
        {
            // Case-sensitive and one or two digits only: "COM3" and "COM05" pass, while "com3" and
            // "COM100" are rejected.
            var regex = @"^COM[\d]{1,2}$";
            if (!Regex.IsMatch(portName, regex)) throw new ArgumentOutOfRangeException("串口名称异常");
            this.GConnection = new GLib.IO.SerialConnection(new IO.SerialConnectParam(portName, 9600, 0));

            // Needs two or more digits with no leading zero, sign or spaces, then exact
            // membership: "1550" passes, "1551" and "01550" fail, "9" fails the pattern, and a
            // digit string too large for int makes int.Parse throw OverflowException.
            this.VerifyWavelength = (wavelength) =>
            {
                if (wavelength == null) return false;
                var regex = @"^[1-9][\d]+$";
                var match = Regex.Match(wavelength, regex);
                if (match.Success)
                {
                    var value = int.Parse(match.Value);
                    if (new List<int> { 850, 980, 1300, 1310, 1490, 1550, 1625, 1650 }.IndexOf(value) >= 0)
                        return true;
                }
                return false;
            };
            // Runs later, so Protocols must already hold an entry named Identify or First throws
            // InvalidOperationException; a null parse result makes the bool cast throw
            // NullReferenceException.
            this.SetIdentifyMethod(data =>
            {
                return (bool)Protocols!.First(x => x.Name == "Identify").AnalysisResult(data);
            });
        }

        /// <summary>
        /// 初始化通用OPM系列产品类
        /// </summary>
        /// <param name="connection">GLib数据连接对象</param>
        public Prod_OPM_Gen(GLib.IO.Connection connection) : base(connection)
        {
            // Same verifier and identify hook as the serial-port constructor, but the given
            // connection goes to the base constructor unchecked.
            this.VerifyWavelength = (wavelength) =>
            {
                if (wavelength == null) return false;
                var regex = @"^[1-9][\d]+$";
                var match = Regex.Match(wavelength, regex);
                if (match.Success)
                {
                    var value = int.Parse(match.Value);
                    if (new List<int> { 850, 980, 1300, 1310, 1490, 1550, 1625, 1650 }.IndexOf(value) >= 0)
                        return true;
                }
                return false;
            };
            this.SetIdentifyMethod(data =>
            {
                return (bool)Protocols!.First(x => x.Name == "Identify").AnalysisResult(data);
            });
        }
        /// <summary>
        /// Each level takes two calls in order: first with isLevelFirstPoint true (enters set mode,
        /// point 1), then false (point 2, leaves set mode). For levels 0 and 1 the sequence is
        /// (0,first) (0,second) (1,first) (1,second,final), and only the last passes
        /// isTotalFinalPoint true, so only it saves.
        /// </summary>
        public override bool SetLinear(string wavelength, int level, double power, bool isLevelFirstPoint = false, bool isTotalFinalPoint = false)
        {
            try
            {
                if (isLevelFirstPoint)
                {
                    EnterSetMode();
                }
                // Skipped with no traffic when the wavelength matches the cached one; a failure is
                // rethrown so the catch below reports it.
                if (!TrySetWavelength(wavelength, out var ex))
                {
                    throw ex;
                }
                this.SetLevel(level);
                // 1 marks the level's first point and 2 its second.
                this.InvokeProtocol("SetLinearPoint", isLevelFirstPoint ? 1 : 2, power);
                if (!isLevelFirstPoint)
                {
                    // 仅在设置等级的最后通知计权方式对光功率校准
                    ExitSetMode(isTotalFinalPoint);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Errors are not rethrown. The return value is false and the detail goes only to
                // CommExceptionEvent subscribers. A failed second point still leaves set mode,
                // without saving.
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(ex));
                // A failed first point is not exited here, so the device stays in set mode.
                if (!isLevelFirstPoint)
                {
                    try { ExitSetMode(false); } catch { }
                }
                return false;
            }
        }

        /// <summary>
        /// Null means no reading: both a failed wavelength switch and a failed read are reported
        /// through the event and return null, never zero.
        /// </summary>
        public override double? GetPower(string wavelength, int channel = 0)
        {
            if (!TrySetWavelength(wavelength, out Exception ex))
            {
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(ex));
                return default;
            }
            try
            {
                // The reply is converted to double? at return; a reply that does not convert
                // throws inside this try and also ends as null.
                return this.InvokeProtocol("GetPower");
            }
            catch (Exception ex1)
            {
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(ex1));
                return default;
            }
        }

        /// <summary>
        /// Forwards with channel 0.
        /// </summary>
        public override double? GetPower(string wavelength)
        {
            return GetPower(wavelength, 0);
        }

        /// <summary>
        /// Unlike SetLinear, this does not enter or leave set mode; it only switches wavelength and
        /// sends the measured power.
        /// </summary>
        public override bool SetRatio(string wavelength, double actuallyPower)
        {
            try
            {
                if (!TrySetWavelength(wavelength, out Exception ex))
                {
                    throw ex;
                }

                // Reaching true means the command returned without throwing; the device reply
                // itself is not checked.
                this.InvokeProtocol("SetRatio", actuallyPower);
                return true;
            }
            catch (Exception ex1)
            {
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(ex1));
                return false;
            }

        }

        /// <summary>
        /// False covers both a negative device reply and a caught exception; only the event tells
        /// them apart.
        /// </summary>
        public override bool WipeRatio()
        {
            try
            {
                return this.InvokeProtocol("WipeRatio");
            }
            catch (Exception ex)
            {
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(ex));
                return false;
            }
        }

        /// <summary>
        /// Same contract as WipeRatio: false is either the device's answer or a reported exception.
        /// </summary>
        public override bool WipeEEPROM()
        {
            try
            {
                return this.InvokeProtocol("WipeEEPROM");
            }
            catch (Exception ex)
            {
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(ex));
                return false;
            }
        }

        /// <summary>
        /// Same contract as WipeRatio.
        /// </summary>
        public bool WipeHistory()
        {
            try
            {
                return this.InvokeProtocol("WipeHistory");
            }
            catch (Exception ex)
            {
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(ex));
                return false;
            }
        }

        /// <summary>
        /// Null on any failure, so callers must check before reading keys.
        /// </summary>
        public Dictionary<string, object> GetSoftVer()
        {
            try
            {
                return this.InvokeProtocol("GetSoftVer");
            }
            catch (Exception ex)
            {
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(ex));
                return null;
            }
        }

        /// <summary>
        /// Null on failure rather than an empty string.
        /// </summary>
        public string GetSN()
        {
            try
            {
                return this.InvokeProtocol("GetSN");
            }
            catch (Exception ex)
            {
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(ex));
                return null;
            }
        }

        public string GetProductName()
        {
            try
            {
                return this.InvokeProtocol("GetProductName");
            }
            catch (Exception ex)
            {
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(ex));
                return null;
            }
        }

        /// <summary>
        /// The default here is null, not 0, so a failed query is distinct from an empty history.
        /// </summary>
        public int? GetHistoryCount()
        {
            try
            {
                return this.InvokeProtocol("GetHistoryCount");
            }
            catch (Exception ex)
            {
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(ex));
                return default;
            }
        }

        /// <summary>
        /// The index goes to the command unchanged; range checking is left to the device and
        /// parser.
        /// </summary>
        public IEnumerable<string>? GetHistory(int index)
        {
            try
            {
                return this.InvokeProtocol("GetHistory", index);
            }
            catch (Exception ex)
            {
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(ex));
                return null;
            }
        }

        /// <summary>
        /// False is either a refusal from the device or a reported exception.
        /// </summary>
        public bool SetSN(string param)
        {
            try
            {
                return this.InvokeProtocol("SetSN", param);
            }
            catch (Exception ex)
            {
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(ex));
                return false;
            }
        }

        public bool SetProductName(string param)
        {
            try
            {
                return this.InvokeProtocol("SetProductName", param);
            }
            catch (Exception ex)
            {
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(ex));
                return false;
            }
        }

        public bool SetBTName(string param)
        {
            try
            {
                return this.InvokeProtocol("SetBTName", param);
            }
            catch (Exception ex)
            {
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(ex));
                return false;
            }
        }

        /// <summary>
        /// No argument is passed from here; the command builder supplies whatever it sends.
        /// </summary>
        public bool SetTime()
        {
            try
            {
                return this.InvokeProtocol("SetTime");
            }
            catch (Exception ex)
            {
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(ex));
                return false;
            }
        }

        /// <summary>
        /// Always passes true, so this method cannot turn the feature off.
        /// </summary>
        public bool SetAutoPowerOff()
        {
            try
            {
                return this.InvokeProtocol("SetAutoPowerOff", true);
            }
            catch (Exception ex)
            {
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(ex));
                return false;
            }
        }

        /// <summary>
        /// With isInCalModel true the caller must already be in set mode with wavelength and level
        /// set, and wavelength and level are ignored. With false, it enters set mode, sets both,
        /// reads, and exits without saving.
        /// </summary>
        public double? GetVolt(string wavelength, bool isInCalModel = true, int level = 0)
        {
            try
            {
                if (!isInCalModel)
                {
                    this.EnterSetMode();
                    if (!TrySetWavelength(wavelength, out Exception ex))
                    {
                        throw ex;
                    }
                    this.SetLevel(level);
                }


                // Any exception here skips ExitSetMode below; the catch leaves set mode instead.
                double? result = this.InvokeProtocol("GetVolt");

                if (!isInCalModel)
                {
                    // Exits without saving because only a voltage was read and no calibration
                    // point was written.
                    ExitSetMode(false);
                }
                return result;
            }
            catch (Exception ex)
            {
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(ex));
                if (!isInCalModel)
                {
                    try { ExitSetMode(false); } catch { }
                }
                return default;
            }
        }

        /// <summary>
        /// Takes public methods of ProtProd_OPM_Gen that return List&lt;byte&gt;, carry
        /// ProtocolModeAttribute, and lack FuncDisableAttribute, and turns each into a Protocol
        /// named after the method. The command builder calls the method on the shared instance. A
        /// parser is found by AnalysisAttribute.AnalysisName with a single List&lt;byte&gt;
        /// parameter and is attached only in Ask mode. The timeout comes from TimeoutAttribute in
        /// milliseconds, otherwise zero.
        /// </summary>
        protected override void InitProtocols()
        {
            this.Protocols = new List<Protocol>();

            var prots = typeof(ProtProd_OPM_Gen).GetMethods()
                            .Select(mi => new { mi, mode = (GLib.IO.ProtocolModeAttribute)mi.GetCustomAttribute(typeof(GLib.IO.ProtocolModeAttribute)) })
                            .Select(d => new { d.mi, d.mode, dis = (FuncDisableAttribute)d.mi.GetCustomAttribute(typeof(FuncDisableAttribute)) })
                            .Where(d => d.mi.ReturnType == typeof(List<byte>) && d.mode != null && d.dis is null)
                            .Select(d => new { d.mi, d.mode, ana = (GLib.IO.AnalysisAttribute)d.mi.GetCustomAttribute(typeof(GLib.IO.AnalysisAttribute)) })
                            .Select(d => new { d.mi, d.mode, d.ana, to = (GLib.IO.TimeoutAttribute)d.mi.GetCustomAttribute(typeof(GLib.IO.TimeoutAttribute)) })
                            .Select(d => new { d.mi, d.mode, d.ana, analysis = d.ana != null ? typeof(ProtProd_OPM_Gen).GetMethod(d.ana.AnalysisName, new Type[] { typeof(List<byte>) }) : null, d.to, timeout = d.to != null ? d.to.TimeoutSpan : 0 })
                            .Select(d => new Protocol(
                                d.mi.Name,
                                d.mode.ProtocolMode,
                                pms => d.mi.Invoke(ProtProd_OPM_Gen.GetInstance(), pms) as List<byte>,
                                d.analysis != null && d.mode.ProtocolMode == Protocol.ProtocolMode.Ask ? new AnalysisDelegate(data =>
                                {
                                    try
                                    {
                                        return d.analysis?.Invoke(ProtProd_OPM_Gen.GetInstance(), new object[] { data });
                                    }
                                    catch (Exception ex)
                                    {
                                        // Any parser failure surfaces as AnalysisException
                                        // carrying the parser's own message (not the reflection
                                        // wrapper's), so callers can tell parse errors from
                                        // transport errors.
                                        throw new AnalysisException((ex.InnerException ?? ex).Message);
                                    }
                                }) : null,
                                d.to != null ? TimeSpan.FromMilliseconds(d.timeout) : TimeSpan.Zero
                            ));
            // The query is deferred, so the reflection runs here; if two methods share a name,
            // name lookups such as the Identify hook get the first in list order.
            this.Protocols = prots.ToList();

        }

        /// <summary>
        /// Reports failure through the out exception instead of throwing. With "1310" cached, a
        /// request for "1550" sends the command, requires the readback to equal "1550" exactly,
        /// caches it and waits WAVEDELAY. A second "1550" returns at once, and a failure leaves the
        /// cache unchanged so the next call retries.
        /// </summary>
        protected virtual bool TrySetWavelength(string wavelength, out Exception e)
        {
            try
            {
                //设置波长
                if (currentWavelength != wavelength)
                {
                    // The verifier goes along with the command; the readback check below is what
                    // decides success here.
                    InvokeProtocol("SetWavelength", wavelength, VerifyWavelength);
                    //验证是否成功
                    if (this.InvokeProtocol("GetWavelength") != wavelength) throw new NotSupportedException("设置失败");
                    currentWavelength = wavelength;
                    // Blocks the calling thread, and only after a confirmed change.
                    Task.Delay(WAVEDELAY).Wait();
                }
                e = null;
                return true;
            }
            catch (Exception ex)
            {
                e = ex;
                return false;
            }
        }

        /// <summary>
        /// Throws on failure; each caller in this class runs it inside its own try.
        /// </summary>
        private void SetLevel(int level)
        {
            InvokeProtocol("SetLevel", level);
        }

        /// <summary>
        /// Callers in this class ignore the returned bool; only an exception stops them.
        /// </summary>
        protected bool EnterSetMode()
        {
            return this.InvokeProtocol("EnterSetMode");
        }

        protected virtual void ExitSetMode(bool save2EEPROM = false)
        {

            // Saves first, while still in set mode, and then exits; if CalSave throws, ExitSetMode
            // is not sent.
            if (save2EEPROM)
            {
                CalSave();
            }
            InvokeProtocol("ExitSetMode");
        }

        /// <summary>
        /// Reached only through ExitSetMode(true), so values are stored only at the final
        /// calibration point.
        /// </summary>
        protected void CalSave()
        {
            this.InvokeProtocol("CalSave");
        }
    }
}
