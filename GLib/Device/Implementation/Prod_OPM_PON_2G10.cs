/*
 * Drives a PON optical power meter whose commands come from ProtProd_OPM_2G10Hex. InitProtocols
 * turns that class's attributed public methods into named Protocol entries, and the public
 * operations call InvokeProtocol with those names. The history, threshold and save operations
 * catch every exception, raise CommExceptionEvent with it, and return null or false, so callers
 * see failures only through the return value or the event. The constructors pick the connection,
 * install a wavelength validator and make device identification depend on the "Identify"
 * protocol's analysis. The inherited power, linear, ratio and wipe members only throw
 * NotImplementedException.
 */
using GLib.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace GLib.Device.Implementation
{
    public class Prod_OPM_PON_2G10 : Prod_AbOPM
    {
        /// <summary>
        /// Both constructors assign the same validator, which accepts only 1270, 1310, 1490, 1550,
        /// 1577 or 1625. Because this is a public field, callers can replace it after construction.
        /// </summary>
        public Func<string, bool> VerifyWavelength;

        /// <summary>
        /// 串口构造
        /// </summary>
        /// <param name="portName"></param>
        public Prod_OPM_PON_2G10(string portName)
        {
            // The whole name must be "COM" followed by one or two digits. "COM3" and "COM12" pass,
            // while "COM123" and "com3" fail. A null portName makes Regex.IsMatch throw
            // ArgumentNullException before this check can reject it.
            string pattern = @"^COM[\d]{1,2}$";
            if (!Regex.IsMatch(portName, pattern))
            {
                throw new ArgumentOutOfRangeException("串口名称异常");
            }
            // This constructor does not chain to base(connection), so it sets GConnection itself
            // from the checked port name and 9600.
            GConnection = new SerialConnection(new SerialConnectParam(portName, 9600));
            // The pattern needs at least two digits with no leading zero, and the parsed number
            // must then be in the list. "1310" gives true, while "1300", "01310" and "1310nm" give
            // false. A digit string too long for int makes int.Parse throw OverflowException
            // rather than return false.
            VerifyWavelength = wavelength =>
            {
                if (wavelength == null)
                {
                    return false;
                }
                string wavelengthPattern = @"^[1-9][\d]+$";
                var match = Regex.Match(wavelength, wavelengthPattern);
                if (match.Success)
                {
                    int actualWavelength = int.Parse(match.Value);
                    // IndexOf >= 0 is used as a membership test, and the list is rebuilt on every
                    // call.
                    if (new List<int> { 1270, 1310, 1490, 1550, 1577, 1625 }.IndexOf(actualWavelength) >= 0)
                    {
                        return true;
                    }
                }
                return false;
            };
            // The lambda reads Protocols when identification runs, not at construction. First
            // throws InvalidOperationException if no protocol is named "Identify", and the cast
            // throws if the analysis result is null or not a bool.
            SetIdentifyMethod(data => (bool)Protocols.First(x => x.Name == "Identify").AnalysisResult(data));
        }

        /// <summary>
        /// 基类构造
        /// </summary>
        /// <param name="connection"></param>
        public Prod_OPM_PON_2G10(Connection connection) : base(connection)
        {
            // Same validation rule as the serial constructor; here the connection comes from the
            // base constructor instead.
            VerifyWavelength = wavelength =>
            {
                if (wavelength == null)
                {
                    return false;
                }
                string pattern = @"^[1-9][\d]+$";
                var match = Regex.Match(wavelength, pattern);
                if (match.Success)
                {
                    int actualWavelength = int.Parse(match.Value);
                    if (new List<int>() { 1270, 1310, 1490, 1550, 1577, 1625 }.IndexOf(actualWavelength) >= 0)
                    {
                        return true;
                    }
                }
                return false;
            };
            // Identification works the same way as in the serial constructor.
            SetIdentifyMethod(data => (bool)Protocols.First(x => x.Name == "Identify").AnalysisResult(data));
        }

        /// <summary>
        /// 通信中断事件
        /// </summary>
        public override event EventHandler<CommExceptionEventArgs> CommExceptionEvent;

        /// <summary>
        /// 获取已保存的历史记录数
        /// </summary>
        /// <returns></returns>
        /// <exception cref="AnalysisException">解析异常</exception>
        /// <exception cref="ResetConnectException">通信连接类型或参数异常</exception>
        /// <exception cref="ReTryPastException">重试次数用尽</exception>
        /// <exception cref="TimeoutException">数据接受超时</exception>
        /// <exception cref="NoIdentifyException">无鉴别方法</exception>
        /// <exception cref="NoMatchIdentifyException">未识别出此设备</exception>
        /// <exception cref="ThresholdAllMatched">阈值过小/暗电平超出上限(阈值锁定2-4之间模式的详细异常)</exception>
        /// <exception cref="ThresholdAllMismatch">阈值大于暗电平/阈值过大(阈值锁定2-4之间模式的详细异常)</exception>
        /// <exception cref="DarkLevelNotMatch">暗电平不满足要求(阈值锁定2-4之间模式的详细异常)</exception>
        /// <exception cref="RatioInvalid">比值零点值无效</exception>
        /// <exception cref="AccessDeny">访问非法</exception>
        /// <exception cref="InvalidChannel">非法通道</exception>
        /// <exception cref="Exception">其他异常</exception>
        public int? GetHistoryCount()
        {
            try
            {
                // Whatever InvokeProtocol returns is converted to int?, so a result of another
                // type fails at runtime and ends up in the catch below.
                return InvokeProtocol("GetHistoryCount");
            }
            catch (Exception ex)
            {
                // Every exception, including the documented ones, stops here. It goes to
                // CommExceptionEvent subscribers, or is dropped if there are none, and null
                // reports the failure.
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(ex));
                return null;
            }
        }

        /// <summary>
        /// 获取历史记录
        /// </summary>
        /// <param name="index">索引号1-10</param>
        /// <returns></returns>
        /// <exception cref="AnalysisException">解析异常</exception>
        /// <exception cref="ResetConnectException">通信连接类型或参数异常</exception>
        /// <exception cref="ReTryPastException">重试次数用尽</exception>
        /// <exception cref="TimeoutException">数据接受超时</exception>
        /// <exception cref="NoIdentifyException">无鉴别方法</exception>
        /// <exception cref="NoMatchIdentifyException">未识别出此设备</exception>
        /// <exception cref="ThresholdAllMatched">阈值过小/暗电平超出上限(阈值锁定2-4之间模式的详细异常)</exception>
        /// <exception cref="ThresholdAllMismatch">阈值大于暗电平/阈值过大(阈值锁定2-4之间模式的详细异常)</exception>
        /// <exception cref="DarkLevelNotMatch">暗电平不满足要求(阈值锁定2-4之间模式的详细异常)</exception>
        /// <exception cref="RatioInvalid">比值零点值无效</exception>
        /// <exception cref="AccessDeny">访问非法</exception>
        /// <exception cref="InvalidChannel">非法通道</exception>
        /// <exception cref="Exception">其他异常</exception>
        public IEnumerable<string> GetHistory(int index)
        {
            try
            {
                // The index goes straight to the protocol without a range check here; the
                // documented range of 1-10 is left to the protocol method.
                return InvokeProtocol("GetHistory", index);
            }
            catch (Exception ex)
            {
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(ex));
                return null;
            }
        }

        /// <summary>
        /// 读取阈值设置
        /// </summary>
        /// <param name="index">索引号0-10</param>
        /// <returns></returns>
        /// <exception cref="AnalysisException">解析异常</exception>
        /// <exception cref="ResetConnectException">通信连接类型或参数异常</exception>
        /// <exception cref="ReTryPastException">重试次数用尽</exception>
        /// <exception cref="TimeoutException">数据接受超时</exception>
        /// <exception cref="NoIdentifyException">无鉴别方法</exception>
        /// <exception cref="NoMatchIdentifyException">未识别出此设备</exception>
        /// <exception cref="ThresholdAllMatched">阈值过小/暗电平超出上限(阈值锁定2-4之间模式的详细异常)</exception>
        /// <exception cref="ThresholdAllMismatch">阈值大于暗电平/阈值过大(阈值锁定2-4之间模式的详细异常)</exception>
        /// <exception cref="DarkLevelNotMatch">暗电平不满足要求(阈值锁定2-4之间模式的详细异常)</exception>
        /// <exception cref="RatioInvalid">比值零点值无效</exception>
        /// <exception cref="AccessDeny">访问非法</exception>
        /// <exception cref="InvalidChannel">非法通道</exception>
        /// <exception cref="Exception">其他异常</exception>
        public List<float> GetThresholdSet(int index)
        {
            try
            {
                // This calls the protocol named "GetThreshold"; the index range of 0-10 is not
                // checked in this method.
                return InvokeProtocol("GetThreshold", index);
            }
            catch (Exception ex)
            {
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(ex));
                return null;
            }
        }

        /// <summary>
        /// 保存阈值设置
        /// </summary>
        /// <param name="index">索引号0-10</param>
        /// <param name="thresholds">阈值列表（暗电平默认不存储，index小于10时thresholds应为两元素，
        /// 等于10时thresholds应为三元素，依次为：阈值1，挑头阈值，阈值2，其中挑头阈值设置方式的index应为1-10）</param>
        /// <returns></returns>
        /// <exception cref="AnalysisException">解析异常</exception>
        /// <exception cref="ResetConnectException">通信连接类型或参数异常</exception>
        /// <exception cref="ReTryPastException">重试次数用尽</exception>
        /// <exception cref="TimeoutException">数据接受超时</exception>
        /// <exception cref="NoIdentifyException">无鉴别方法</exception>
        /// <exception cref="NoMatchIdentifyException">未识别出此设备</exception>
        /// <exception cref="ThresholdAllMatched">阈值过小/暗电平超出上限(阈值锁定2-4之间模式的详细异常)</exception>
        /// <exception cref="ThresholdAllMismatch">阈值大于暗电平/阈值过大(阈值锁定2-4之间模式的详细异常)</exception>
        /// <exception cref="DarkLevelNotMatch">暗电平不满足要求(阈值锁定2-4之间模式的详细异常)</exception>
        /// <exception cref="RatioInvalid">比值零点值无效</exception>
        /// <exception cref="AccessDeny">访问非法</exception>
        /// <exception cref="InvalidChannel">非法通道</exception>
        /// <exception cref="NoCalException">无校准方法</exception>
        /// <exception cref="Exception">其他异常</exception>
        public bool SetThresholdSet(int index, List<float> thresholds)
        {
            try
            {
                // The thresholds list is passed unchanged. Its expected length, two elements below
                // index 10 or three at index 10, is not checked here.
                bool result = InvokeProtocol("SetThreshold", index, thresholds);
                // Only index 10 is followed by Save; the call succeeds only if both the set and the
                // save do.
                if (index == 10)
                {
                    // Because &= on bool does not short-circuit, Save runs even when the set
                    // returned false. If Save throws, the catch below returns false.
                    result &= (bool)InvokeProtocol("Save");
                }
                return result;
            }
            catch (Exception ex)
            {
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(ex));
                // False covers both a device that rejected the write and a communication
                // exception, and only the event tells them apart.
                return false;
            }
        }


        /// <summary>
        /// 写入EEPROM操作
        /// </summary>
        /// <returns></returns>
        /// <exception cref="AnalysisException">解析异常</exception>
        /// <exception cref="ResetConnectException">通信连接类型或参数异常</exception>
        /// <exception cref="ReTryPastException">重试次数用尽</exception>
        /// <exception cref="TimeoutException">数据接受超时</exception>
        /// <exception cref="NoIdentifyException">无鉴别方法</exception>
        /// <exception cref="NoMatchIdentifyException">未识别出此设备</exception>
        /// <exception cref="ThresholdAllMatched">阈值过小/暗电平超出上限(阈值锁定2-4之间模式的详细异常)</exception>
        /// <exception cref="ThresholdAllMismatch">阈值大于暗电平/阈值过大(阈值锁定2-4之间模式的详细异常)</exception>
        /// <exception cref="DarkLevelNotMatch">暗电平不满足要求(阈值锁定2-4之间模式的详细异常)</exception>
        /// <exception cref="RatioInvalid">比值零点值无效</exception>
        /// <exception cref="AccessDeny">访问非法</exception>
        /// <exception cref="NoCalException">无校准方法</exception>
        /// <exception cref="InvalidChannel">非法通道</exception>
        /// <exception cref="Exception">其他异常</exception>
        public bool Save()
        {
            try
            {
                // This sends Save alone, the same call SetThresholdSet adds after an index-10
                // write.
                return InvokeProtocol("Save");
            }
            catch (Exception ex)
            {
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(ex));
                return false;
            }
        }

        #region PrivateMethods

        protected override void InitProtocols()
        {
            // Protocols is emptied first and then replaced by the built list at the end.
            Protocols = new List<Protocol>();
            // Only public methods of ProtProd_OPM_2G10Hex that return List<byte>, carry
            // ProtocolModeAttribute and lack FuncDisableAttribute are kept. Each Select wraps the
            // previous result one level deeper, so d.d.d.d.d.d reaches the stage holding mi and
            // mode. Adding or removing a stage shifts every such chain. Overloads sharing a name
            // become separate protocols with the same Name.
            var protos = typeof(ProtProd_OPM_2G10Hex).GetMethods().Select(mi => new
            {
                mi,
                mode = (ProtocolModeAttribute)mi.GetCustomAttribute(typeof(ProtocolModeAttribute))
            })
              .Select(d => new
              {
                  d,
                  dis = (FuncDisableAttribute)d.mi.GetCustomAttribute(typeof(FuncDisableAttribute))
              }).Where(d => d.d.mi.ReturnType == typeof(List<byte>) && d.d.mode != null && d.dis == null)
              .Select(d => new
              {
                  d,
                  ana = (AnalysisAttribute)d.d.mi.GetCustomAttribute(typeof(AnalysisAttribute))
              })
              .Select(d => new
              {
                  d,
                  to = (TimeoutAttribute)d.d.d.mi.GetCustomAttribute(typeof(TimeoutAttribute)),
              })
              .Select(d => new
              {
                  d,
                  analysis = d.d.ana != null ? typeof(ProtProd_OPM_2G10Hex).GetMethod(d.d.ana.AnalysisName, new Type[] { typeof(List<byte>) }) : null,
              })
              .Select(d => new
              {
                  d,
                  timeout = d.d.to != null ? d.d.to.TimeoutSpan : 0L
              }).Select(d => new Protocol(d.d.d.d.d.d.mi.Name,
              d.d.d.d.d.d.mode.ProtocolMode,
              (pms) =>
              {
                  // The target comes from GetInstance on each send. The 'as' cast yields null for
                  // any non-List<byte> result, and exceptions from the method reach the caller
                  // wrapped by reflection.
                  return d.d.d.d.d.d.mi.Invoke(ProtProd_OPM_2G10Hex.GetInstance(), pms) as List<byte>;
              }, d.d.analysis != null && d.d.d.d.d.d.mode.ProtocolMode == Protocol.ProtocolMode.Ask ? new AnalysisDelegate((data) =>
              {
                  try
                  {
                      // The analysis method is found by its AnalysisAttribute name with one
                      // List<byte> parameter. It is attached only for Ask-mode protocols;
                      // otherwise the analysis delegate is null.
                      return d.d.analysis?.Invoke(ProtProd_OPM_2G10Hex.GetInstance(), new object[] { data });
                  }
                  catch (Exception ex)
                  {
                      // MethodInfo.Invoke wraps thrown exceptions in TargetInvocationException, so
                      // the inner message is used when present. Only the message is kept in the
                      // AnalysisException.
                      throw new AnalysisException((ex.InnerException ?? ex).Message);
                  }
              }) : null,
              d.d.d.to != null ? TimeSpan.FromMilliseconds(d.timeout) : TimeSpan.Zero));
            // The LINQ chain is lazy, so the reflection work happens here, once per InitProtocols
            // call.
            Protocols = protos.ToList();
        }

        /// <summary>
        /// Callers reaching this or the overrides below through the base type or the IProd_OPM
        /// members get NotImplementedException. [Obsolete] flags direct calls at compile time.
        /// </summary>
        [Obsolete]
        public override double? GetPower(string wavelength)
        {
            throw new NotImplementedException();
        }

        [Obsolete]
        public override double? GetPower(string wavelength, int channel = 0)
        {
            throw new NotImplementedException();
        }

        [Obsolete]
        public override bool SetLinear(string wavelength, int level, double power, bool isLevelFirstPoint = false, bool isTotalFinalPoint = false)
        {
            throw new NotImplementedException();
        }

        [Obsolete]
        public override bool SetRatio(string wavelength, double actuallyPower)
        {
            throw new NotImplementedException();
        }

        [Obsolete]
        public override bool WipeEEPROM()
        {
            throw new NotImplementedException();
        }

        [Obsolete]
        public override bool WipeRatio()
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
