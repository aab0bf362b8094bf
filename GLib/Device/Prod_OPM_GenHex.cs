/*
 * Drives an optical power meter over a serial port or a given connection, and builds its command
 * table by reflection over the methods of ProtProd_OPM_GenHex, which are then called by name
 * through InvokeProtocol. Power reads, linear calibration points and ratio settings first switch
 * the meter's wavelength through TrySetWavelength. That method remembers the last wavelength the
 * meter accepted and waits WAVEDELAY ms after each change. Linear calibration is bracketed: a
 * level's first point enters set mode, and a later point exits it, saving through CalSave only on
 * the overall final point. The public overrides except CalSave catch errors, raise
 * CommExceptionEvent and return false or null instead of throwing.
 */
using GLib.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace GLib.Device
{
    public class Prod_OPM_GenHex : Prod_AbOPM, IProd_OPM, IDev_OPM
    {
        #region 几个额外的属性
        /// <summary>
        /// 校验波长，返回波长档位的序号，不支持的波长返回null
        /// 支持850nm，980nm，1310nm，1490nm，1550nm，1625nm
        /// </summary>
        public Func<String, int?> VerifyWavelength = wavelength =>
        {
            if (wavelength == null)
                return null;
            // The pattern needs a non-zero first digit and at least two digits, so "850" and
            // "1310" pass while "0850", "1310nm" and "8" return null.
            string pattern = @"^[1-9][\d]+$";//开头只能为非零
            Match m = Regex.Match(wavelength, pattern);         //做简单正则匹配
            if (m.Success)
            {
                int wl = int.Parse(m.Value);
                // The index is the wavelength's position in this list: "1550" gives 4, and a
                // number not in the list, such as "1300", gives -1 and so null.
                int index = (new List<int>() { 850, 980, 1310, 1490, 1550, 1625 }).IndexOf(wl);
                if (index >= 0)
                    return index;
            }
            return null;
        };
        #endregion


        /// <summary>
        /// Starts as null, so the first non-null wavelength always causes a SetWavelength command.
        /// </summary>
        protected String currentWavelength;
        /// <summary>
        /// Milliseconds; the wait blocks the calling thread, because TrySetWavelength calls Wait on
        /// the delay task.
        /// </summary>
        public int WAVEDELAY = 1000;        //设置波长后的延迟
        /// <summary>
        /// 默认绿色光插满的状态+-->right使用第一个波长档
        /// </summary>
        /// <param name="portName"></param>
        public Prod_OPM_GenHex(string portName)
        {

            //串口名称规则检验
            String pattern = @"^COM[\d]{1,2}$";
            // Accepts names such as "COM3" or "COM12"; "COM123" or "com3" throw before any
            // connection is created.
            if (!Regex.IsMatch(portName, pattern))
                throw new ArgumentOutOfRangeException("串口名称异常");
            GConnection = new SerialConnection(new SerialConnectParam(portName, 9600, 0));
           
            // Identification casts the parser result of the protocol named "Identify" to bool;
            // First throws if the table has no protocol of that name.
            SetIdentifyMethod(data => (bool)Protocols.First(x => x.Name == "Identify").AnalysisResult(data));
        }

        /// <summary>
        /// Takes an existing connection through the base constructor, but identifies the device the
        /// same way as the port-name constructor.
        /// </summary>
        public Prod_OPM_GenHex(GLib.IO.Connection connection) : base(connection)
        {
            SetIdentifyMethod(data => (bool)Protocols.First(x => x.Name == "Identify").AnalysisResult(data));
        }

        public override event EventHandler<CommExceptionEventArgs> CommExceptionEvent;

        public override bool SetLinear(string wavelength, int level, double power,bool isLevelFirstPoint = false, bool isTotalFinalPoint = false)
        {
            try
            {
                // Example sequence for one level: a call with isLevelFirstPoint true enters set
                // mode and sends point kind 1, leaving the mode open; the next call with false
                // sends kind 2 and exits the mode.
                if (isLevelFirstPoint)
                {
                    EnterSetMode(level);
                }
                Exception e;
                if (!TrySetWavelength(wavelength,out e))
                {
                    // Rethrowing sends the wavelength failure into the catch below, so it is
                    // reported through CommExceptionEvent like any other error.
                    throw e;
                }
                InvokeProtocol("SetLinearPoint", isLevelFirstPoint ? 1 : 2, power);
                //最后一个点需退出
                if (!isLevelFirstPoint)
                {
                    ExitSetMode(isTotalFinalPoint);
                }
                return true;
            }
            catch (Exception e)
            {
                CommExceptionEvent?.Invoke(this,new CommExceptionEventArgs(e));
                // A failed later point still closes the mode, without saving.
                if (!isLevelFirstPoint)
                {
                    try { ExitSetMode(false); } catch { }
                }
                return false;
            }
        }

        public override double? GetPower(string wavelength,int channel = 0)
        {
            Exception e;
            // If the wavelength can't be set, no power query is sent and the caller gets null.
            if (!TrySetWavelength(wavelength, out e))
            {
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(e));
                return null;
            }
            try
            {
                return InvokeProtocol("GetPower");
            }
            catch (Exception ex)
            {
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(ex));
                return null;
            }
        }

        public override double? GetPower(string wavelength)
        {
            // Reads channel 0.
            return GetPower(wavelength,0);
        }

        public override bool SetRatio(string wavelength, double actuallyPower)
        {
            try
            {
                Exception e;
                // The ratio is always applied after the meter has been switched to the requested
                // wavelength.
                if (!TrySetWavelength(wavelength, out e))
                {
                    throw e;
                }
                InvokeProtocol("SetRatio", actuallyPower);
                return true;
            }
            catch (Exception e)
            {
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(e));
                return false;
            }
        }

        public override bool WipeRatio()
        {
            try
            {
                // Does not touch the wavelength, so the cached currentWavelength stays as it was.
                return InvokeProtocol("WipeRatio");
            }
            catch (Exception e)
            {
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(e));
                return false;
            }
        }

        public override bool WipeEEPROM()
        {
            try
            {
                return InvokeProtocol("WipeEEPROM");
            }
            catch (Exception e)
            {
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(e));
                return false;
            }
        }

        #region method
        protected override void InitProtocols()
        {
            Protocols = new List<Protocol>();
            // GetMethods lists only public methods; each one with a ProtocolModeAttribute that
            // returns List<byte> becomes a Protocol named after the method.
            var methods = from mi in typeof(ProtProd_OPM_GenHex).GetMethods()//搜索协议方法的特性
                          let mode = mi.GetCustomAttribute<ProtocolModeAttribute>()
                          where mi.ReturnType == typeof(List<byte>) && mode != null//只添加返回值为List<byte>的方法
                          let ana = mi.GetCustomAttribute<AnalysisAttribute>()
                          let to = mi.GetCustomAttribute<TimeoutAttribute>()//搜索是否存在超时时间特性
                          let analysis = ana != null
                                             ? typeof(ProtProd_OPM_GenHex).GetMethod(ana.AnalysisName, new Type[] { typeof(List<byte>) })
                                             : null
                          let timeout = to != null ? to.TimeoutSpan : 0L
                          select new Protocol(mi.Name, mode.ProtocolMode,
                          new OrderDelegate(pms => mi.Invoke(ProtProd_OPM_GenHex.GetInstance(), pms) as List<byte>),
                          analysis != null && mode.ProtocolMode == Protocol.ProtocolMode.Ask
                                                 ? new AnalysisDelegate(d =>
                                                 {
                                                     // A parser is attached only when an
                                                     // AnalysisAttribute names a method taking List<byte>
                                                     // and the mode is Ask; any other protocol gets a
                                                     // null parser.
                                                     try
                                                     {
                                                         return analysis?.Invoke(ProtProd_OPM_GenHex.GetInstance(), new object[] { d });
                                                     }
                                                     catch
                                                     {
                                                         // Any parser failure is replaced by an
                                                         // AnalysisException with an empty message, so
                                                         // callers see one exception type and the inner error
                                                         // is not kept.
                                                         throw new AnalysisException("");
                                                     }
                                                 })
                                                 : null,
                                                 to != null ? TimeSpan.FromMilliseconds(timeout) : TimeSpan.Zero);
            // Replaces the empty list set above with the protocols built by the query.
            Protocols = methods.ToList();
        }
        #endregion

        #region 单独写的协议
        /// <summary>
        /// 设置校准波长
        /// </summary>
        /// <param name="wavelength"></param>
        /// <returns></returns>
        protected bool TrySetWavelength(string wavelength,out Exception e)
        {
            try
            {
                // The comparison is an exact string match, so "1310" and " 1310" count as
                // different and both cause a new SetWavelength command.
                if (currentWavelength != wavelength)
                {
                    // VerifyWavelength goes to the protocol along with the raw string; a false
                    // result is turned into a NotSupportedException below.
                    bool isSet = InvokeProtocol("SetWavelength", wavelength, VerifyWavelength);
                    // The cache is updated only after the device accepted the wavelength.
                    if (!isSet) throw new NotSupportedException("设置失败");
                    currentWavelength = wavelength;
                    Task.Delay(WAVEDELAY).Wait();//设置波长，等待一会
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
        /// 进入校准
        /// </summary>
        /// <param name="level"></param>
        /// <returns></returns>
        protected void EnterSetMode(int level)
        {
            // The level is sent with the command; SetLinear calls this only for a level's first
            // point.
            InvokeProtocol("EnterSetMode",level);
        }

        /// <summary>
        /// 保存,退出校准
        /// </summary>
        protected void ExitSetMode(bool save2EEPROM = false)
        {
            // Saving happens before the exit command, so the values are stored while the meter is
            // still in set mode.
            if(save2EEPROM)
                CalSave();//写入校准值
            InvokeProtocol("ExitSetMode");
        }

        public void CalSave()
        {
            // Public and not wrapped in a try block, so unlike the overrides its errors reach the
            // caller as exceptions.
            InvokeProtocol("CalSave");
        }

        #endregion

    }
}
