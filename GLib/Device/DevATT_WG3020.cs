/*
 * Drives a serial optical attenuator. The constructor sets up a 9600-baud serial link, and
 * InitProtocols builds the command list by reflection over the ProtDev_ATT_WG3020 singleton.
 * SetAttDevice snaps the request to the nearest supported wavelength, switches to it when the
 * cached one differs, then sends the attenuation. The last wavelength and attenuation the device
 * accepted are cached, and the getters return them without querying the device. Communication
 * errors are raised through CommExceptionEvent and returned as false rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Reflection;
using System.Text.RegularExpressions;
using GLib.IO;

namespace GLib.Device
{
    public class DevATT_WG3020 : AbstrDev_ATT
    {
        public DevATT_WG3020(string portName)
        {
            // Accepts only "COM" followed by one or two digits, so "COM3" and "COM12" pass while
            // "COM123" or "com3" throw before any connection is created.
            string regex = @"^COM[\d]{1,2}$";
            if (!Regex.IsMatch(portName, regex))
                throw new ArgumentOutOfRangeException("串口名称异常");
            GConnection = new SerialConnection(new SerialConnectParam(portName, 9600));
        }

        public DevATT_WG3020(SerialConnection connection) : base(connection)
        { }

        /// <summary>
        /// Raised from SetAttDevice and SetAttValue whenever a call fails with an exception,
        /// carrying that exception in the event args.
        /// </summary>
        public override event EventHandler<CommExceptionEventArgs> CommExceptionEvent;

        protected override void InitProtocols()
        {
            Protocols = new List<Protocol>();

            // Every public method of the protocol class that returns List<byte> and carries
            // ProtocolModeAttribute becomes one Protocol named after the method, whose frame
            // builder calls that method on the singleton. A response parser is attached only in
            // Ask mode, and only when the method named by AnalysisAttribute exists with a single
            // List<byte> parameter. The timeout is the attribute's value in milliseconds, or zero
            // when the attribute is absent.
            IEnumerable<Protocol> protocols = from mi in typeof(ProtDev_ATT_WG3020).GetMethods()
                                              let mode = (ProtocolModeAttribute)mi.GetCustomAttribute(typeof(ProtocolModeAttribute))
                                              where mi.ReturnType == typeof(List<byte>) && mode != null
                                              let ana = (AnalysisAttribute)mi.GetCustomAttribute(typeof(AnalysisAttribute))
                                              let to = (TimeoutAttribute)mi.GetCustomAttribute(typeof(TimeoutAttribute))
                                              let analysis = ana != null ? typeof(ProtDev_ATT_WG3020).GetMethod(ana.AnalysisName, new Type[] { typeof(List<byte>) }) : null
                                              let timeout = to != null ? to.TimeoutSpan : 0
                                              select new Protocol(mi.Name, mode.ProtocolMode,
                                                                  pms => mi.Invoke(ProtDev_ATT_WG3020.GetInstance(), pms) as List<byte>,
                                                                  analysis != null && mode.ProtocolMode == Protocol.ProtocolMode.Ask
                                                                  ? bytes => {
                                                                      // Any exception from the parser is replaced by an
                                                                      // AnalysisException with an empty message, so the
                                                                      // original cause is not passed on.
                                                                      try
                                                                      {
                                                                          return analysis?.Invoke(ProtDev_ATT_WG3020.GetInstance(), new object[] { bytes });
                                                                      }
                                                                      catch
                                                                      {
                                                                          throw new AnalysisException("");
                                                                      }
                                                                  } : (AnalysisDelegate)null,
                                                                  to != null ? TimeSpan.FromMilliseconds(timeout) : TimeSpan.Zero);
            Protocols = protocols.ToList();
        }

        private bool CheckAttParam2(double param)
        {
            return param >= 0 && param <= 90;
        }

        public override bool SetAttDevice(int wavelength, double attValue)
        {
            CheckAttParam2(attValue);
            // This throw sits outside the try, so an out-of-range value reaches the caller as an
            // exception instead of going to CommExceptionEvent.
            if (!CheckAttParam(attValue))
                throw new System.ArgumentOutOfRangeException(attValue.ToString(), "衰减值超出范围");

            try
            {
                int setWavelength = GetAttWavelength(wavelength);
                // The wavelength command is sent only when it differs from the cache, which starts
                // as null, so the first call always sends it. If the switch fails, the attenuation
                // step is skipped.
                if (_currentWavelength != setWavelength && !SetWavelength(setWavelength))
                    return false;
                return SetAttValue(attValue);
            }
            catch (Exception e)
            {
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(e));
                return false;
            }
        }

        public override double? GetAttValue()
        {
            return _currentAttValue;
        }

        public override int? GetWavelength()
        {
            return _currentWavelength;
        }

        /// <summary>
        /// Last wavelength the device accepted; null until SetWavelength succeeds.
        /// </summary>
        protected int? _currentWavelength
        {
            get;
            set;
        }

        /// <summary>
        /// Last attenuation the device accepted; null when unknown, including after every
        /// successful wavelength change.
        /// </summary>
        protected double? _currentAttValue
        {
            get;
            set;
        }


        protected bool SetWavelength(int param)
        {
            bool res = InvokeProtocol("SetWavelength", param);
            if (res)
            {
                _currentWavelength = param;
                // A new wavelength invalidates the cached attenuation, so GetAttValue returns null
                // until SetAttValue succeeds again.
                _currentAttValue = null;
            }
            return res;
        }

        /// <summary>
        /// Exceptions are caught and reported here, so when called from SetAttDevice they never
        /// reach that method's own handler.
        /// </summary>
        protected bool SetAttValue(double param)
        {
            try
            {
                if (!InvokeProtocol("SetAttValue", param))
                    return false;
            }
            catch (Exception e)
            {
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(e));
                return false;
            }
            // The cache is updated only when the device accepted the command.
            _currentAttValue = param;
            return true;
        }

        protected virtual int GetAttWavelength(int wavelength)
        {
            // Picks the supported wavelength with the smallest absolute distance, and the stable
            // OrderBy gives ties to the earlier array entry. Example: with 1310 and 1550, a
            // request for 1400 gives distances 90 and 150 and returns 1310. An empty array makes
            // First throw, which SetAttDevice reports as false.
            return ProtDev_ATT_WG3020.GetInstance().WavelengthArr.OrderBy(x => Math.Abs(wavelength - x)).First();
        }

        protected virtual bool CheckAttParam(double param)
        {
            // The valid attenuation range is decided by the protocol singleton.
            return ProtDev_ATT_WG3020.GetInstance().CheckAttParam(param);
        }
    }
}
