/*
 * Drives a serial optical power meter over a 9600-baud link, building its command list by
 * reflection over the ProtDev_OPM_WG3015 singleton in the same way as the attenuator driver.
 * GetPower(string, int) parses the requested wavelength, snaps it to a supported one, switches the
 * meter when the stored wavelength differs, then reads the power. The protected helpers log errors
 * and rethrow, and the public method reports any failure through CommExceptionEvent and returns
 * null.
 */
using System;
using System.Collections.Generic;

using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using GLib.IO;

namespace GLib.Device
{
    public class DevOPM_WG3015 : AbstrDev_OPM
    {
        public DevOPM_WG3015(string portName)
        {
            // Only "COM" plus one or two digits passes, e.g. "COM7"; anything else throws before a
            // connection is created.
            string regex = @"^COM[\d]{1,2}$";
            if (!Regex.IsMatch(portName, regex))
                throw new ArgumentOutOfRangeException("串口名称异常");
            GConnection = new SerialConnection(new SerialConnectParam(portName, 9600));
        }

        public DevOPM_WG3015(SerialConnection connection) : base(connection)
        { }

        /// <summary>
        /// Raised only from GetPower(string, int), when any of its steps throws.
        /// </summary>
        public override event EventHandler<CommExceptionEventArgs> CommExceptionEvent;

        protected override void InitProtocols()
        {
            Protocols = new List<Protocol>();

            // Each public List<byte> method with ProtocolModeAttribute becomes a Protocol, and a
            // parser is attached only for Ask mode with a matching analysis method. The timeout
            // comes from TimeoutAttribute in milliseconds, or is zero when the attribute is
            // absent.
            IEnumerable<Protocol> protocols = from mi in typeof(ProtDev_OPM_WG3015).GetMethods()
                                              let mode = (ProtocolModeAttribute)mi.GetCustomAttribute(typeof(ProtocolModeAttribute))
                                              where mi.ReturnType == typeof(List<byte>) && mode != null
                                              let ana = (AnalysisAttribute)mi.GetCustomAttribute(typeof(AnalysisAttribute))
                                              let to = (TimeoutAttribute)mi.GetCustomAttribute(typeof(TimeoutAttribute))
                                              let analysis = ana != null ? typeof(ProtDev_OPM_WG3015).GetMethod(ana.AnalysisName, new Type[] { typeof(List<byte>) }) : null
                                              let timeout = to != null ? to.TimeoutSpan : 0
                                              select new Protocol(mi.Name, mode.ProtocolMode,
                                                                  pms => mi.Invoke(ProtDev_OPM_WG3015.GetInstance(), pms) as List<byte>,
                                                                  analysis != null && mode.ProtocolMode == Protocol.ProtocolMode.Ask
                                                                  ? bytes => {
                                                                      try
                                                                      {
                                                                          // Parser failures of any kind are rethrown as an
                                                                          // AnalysisException with an empty message.
                                                                          return analysis?.Invoke(ProtDev_OPM_WG3015.GetInstance(), new object[] { bytes });
                                                                      }
                                                                      catch
                                                                      {
                                                                          throw new AnalysisException("");
                                                                      }
                                                                  } : (AnalysisDelegate)null,
                                                                  to != null ? TimeSpan.FromMilliseconds(timeout) : TimeSpan.Zero);
            Protocols = protocols.ToList();
        }

        /// <summary>
        /// Bad text, an unmatched wavelength, a failed switch and a failed read all land in the
        /// single catch, which raises the event and returns null instead of throwing.
        /// </summary>
        public override double? GetPower(string wavelength, int channel = 0)
        {
            try
            {
                // The wavelength is read with a dot for decimals, whatever the machine's culture.
                if (!double.TryParse(wavelength, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double wlValue))
                    throw new ArgumentException("字符异常");
                int setWavelength = GetOpmWavelength(wlValue);
                // currentWavelength is an int that starts at 0, so a switch is sent whenever the
                // stored value differs from the snapped one. A false result is turned into an
                // exception so it reaches the shared catch.
                if (currentWavelength != setWavelength && !SetWavelength(setWavelength))
                    throw new Exception("设置功率计波长失败");
                return GetPower();
            }
            catch (Exception e)
            {
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(e));
                return null;
            }
        }

        protected virtual int GetOpmWavelength(double wavelength)
        {
            // Returns the only supported wavelength within 1 of the request, e.g. 1550.4 gives
            // 1550 if that entry exists. If no entry, or more than one, lies within 1, Single
            // throws and GetPower returns null.
            return ProtDev_OPM_WG3015.GetInstance().WavelengthArr.Where(x => Math.Abs(x - wavelength) <= 1).Single();
        }

        protected int currentWavelength { get; set; }

        /// <summary>
        /// Logs the failure to the console and rethrows, leaving event reporting to
        /// GetPower(string, int).
        /// </summary>
        protected bool SetWavelength(int param)
        {
            try
            {
                return InvokeProtocol("SetWavelength", param);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw e;
            }
        }

        /// <summary>
        /// Reads the power through the GetPower protocol, logging and rethrowing any failure for
        /// the public overload to report.
        /// </summary>
        protected double GetPower()
        {
            try
            {
                return InvokeProtocol("GetPower");
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw e;
            }
        }
    }
}
