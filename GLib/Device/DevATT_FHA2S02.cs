/*
 * Turns requests to set a two-wavelength optical attenuator into byte frames on a serial line, and
 * records the last values that the device accepted. ProtDev_ATT_FHA2S02 is a single shared
 * instance holding attributed frame builders paired with reply parsers. InitProtocols turns those
 * builders, by reflection, into Protocol entries keyed by method name. SetAttDevice checks the
 * value, snaps the wavelength to a supported one, runs the protocol of the same name and caches
 * both values only on success. Communication failures are raised through CommExceptionEvent and
 * returned as false, not thrown.
 */
using GLib.IO;
using static GLib.Device.Protocol;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace GLib.Device
{
    public class DevATT_FHA2S02 : AbstrDev_ATT
    {
        /// <summary>
        /// Both stay null until the first successful SetAttDevice; after that they hold the snapped
        /// wavelength and the attenuation that was sent.
        /// </summary>
        protected double? _attValue;
        protected int? _wavelength;
        public DevATT_FHA2S02(string portName)
        {
            // Accepts "COM" plus one or two digits, so "COM3" and "COM12" pass but "COM123" or
            // "com3" throw.
            var reg = @"^COM[\d]{1,2}$";
            if (!Regex.IsMatch(portName, reg)) throw new ArgumentOutOfRangeException("串口名称异常");

            this.GConnection = new SerialConnection(new SerialConnectParam(portName, 9600, 0));
        }
        public DevATT_FHA2S02(SerialConnection connection) : base(connection)
        {
        }
        public override event EventHandler<CommExceptionEventArgs> CommExceptionEvent;

        protected override void InitProtocols()
        {
            this.Protocols = new List<Protocol>();
            // Only public methods that return List<byte> and carry ProtocolModeAttribute become
            // protocols. The List<byte>-taking overloads such as Identify(List<byte>) return bool,
            // so they are skipped here and serve as parsers.
            var pros = from mi in typeof(ProtDev_ATT_FHA2S02).GetMethods()
                       let mode = mi.GetCustomAttribute<ProtocolModeAttribute>()
                       where mi.ReturnType == typeof(List<byte>) && mode != null
                       let ana = mi.GetCustomAttribute<AnalysisAttribute>()
                       let to = mi.GetCustomAttribute<TimeoutAttribute>()
                       let analysis = ana != null ? typeof(ProtDev_ATT_FHA2S02).GetMethod(ana.AnalysisName, new Type[] { typeof(List<byte>) }) : null
                       let timeout = to != null ? to.TimeoutSpan : 0
                       select new Protocol(mi.Name, mode.ProtocolMode, (pms) => mi.Invoke(ProtDev_ATT_FHA2S02.GetInstance(), pms) as List<byte>, analysis != null && mode.ProtocolMode == ProtocolMode.Ask ? (d) =>
                       {
                           try
                           {
                               return analysis?.Invoke(ProtDev_ATT_FHA2S02.GetInstance(), new object[] { d });
                           }
                           catch
                           {
                               // Any parser failure, including the AnalysisException the parsers
                               // throw themselves, surfaces as an AnalysisException with an empty
                               // message, and the inner exception is not kept.
                               throw new AnalysisException("");
                           }
                       } : null, to != null ? TimeSpan.FromMilliseconds(timeout) : TimeSpan.Zero);
            this.Protocols = pros.ToList();
        }

        public override bool SetAttDevice(int wavelength, double param)
        {
            // Out-of-range attenuation returns false before any I/O, so no event is raised for it.
            if (!CheckAttParam(param)) return false;
            try
            {
                // The protocol is invoked with the snapped code, so the stored _wavelength may
                // differ from the argument.
                int wvlCode = GetAttWavelength(wavelength);
                if (InvokeProtocol(nameof(SetAttDevice), wvlCode, param))
                {
                    _wavelength = wvlCode;
                    _attValue = param;
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                // Any exception, including an argument error from the frame builder, is reported
                // to subscribers and converted to false.
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(ex));
                return false;
            }
        }
        protected int GetAttWavelength(int wavelength)
        {
            // Picks the supported wavelength closest to the input: 1400 gives 1310 (distance 90
            // against 150). On a tie, such as 1430, OrderBy keeps array order, so 1310 wins.
            return ProtDev_ATT_FHA2S02.GetInstance().WavelengthArr.OrderBy(x => Math.Abs(wavelength - x)).First();
        }
        protected bool CheckAttParam(double param)
        {
            return ProtDev_ATT_FHA2S02.GetInstance().CheckAttParam(param);
        }
        public override double? GetAttValue()
        {
            return _attValue;
        }


        public override int? GetWavelength()
        {
            return _wavelength;
        }
    }


    public class ProtDev_ATT_FHA2S02 : IProtDev_ATT, IProtDev
    {
        /// <summary>
        /// Only these wavelengths are accepted by the SetAttDevice frame builder; GetWavelengthCode
        /// maps each to its wire byte.
        /// </summary>
        public int[] WavelengthArr { get; } = new int[] { 1310, 1550 };
        private static ProtDev_ATT_FHA2S02 instance;
        protected ProtDev_ATT_FHA2S02() { }
        public static ProtDev_ATT_FHA2S02 GetInstance()
        {
            // The instance is created on the first call and then shared by every caller, including
            // the reflected protocol delegates.
            return instance ?? (instance = new ProtDev_ATT_FHA2S02());
        }
        /// <summary>
        /// Set by the Identify frame builder and read by the Identify parser, so the builder must
        /// run before its reply is parsed; it stays set for later calls.
        /// </summary>
        public Func<List<byte>, bool> IdentifyMethod { get; set; }

        public bool CheckAttParam(double param)
        {
            return param >= 0 && param <= 60;
        }

        [ProtocolMode(ProtocolMode.Ask)]
        [Timeout(1000)]
        [Analysis(nameof(Identify))]
        public List<byte> Identify(Func<List<byte>, bool> identify)
        {
            IdentifyMethod = identify;
            return new List<byte> { 0x54, 0x45, 0x53, 0x54 };
        }
        public bool Identify(List<byte> data)
        {
            try
            {
                // A custom check replaces the fixed four-byte comparison; if it returns false, the
                // fixed reply is not tried.
                if (IdentifyMethod != null)
                {
                    if (IdentifyMethod(data)) return true;
                }
                else
                {
                    if (data.Count == 4 && data[0] == 0x58 && data[1] == 0x48 && data[2] == 0x30 && data[3] == 0x32) return true;
                }
            }
            catch
            {
            }
            // A false result or an exception from the custom check ends here, with the reply bytes
            // in hex in the message.
            throw new AnalysisException("Identify Error: " + BitConverter.ToString(data.ToArray()));
        }
        [ProtocolMode(ProtocolMode.Ask)]
        [Timeout(2000)]
        [Analysis(nameof(SetAttDevice))]
        public List<byte> SetAttDevice(int wave, double param)
        {
            // The wavelength must match a supported value exactly, because this builder does not
            // snap it.
            if (WavelengthArr.Contains(wave) && CheckAttParam(param))
            {
                var wavelength = GetWavelengthCode(wave);
                // The value is written with two decimals in invariant culture, and each part is
                // read as hex digits: 12.5 becomes "12.50", giving high 0x12 and low 0x50, while
                // 60 gives 0x60 and 0x00.
                var arr = param.ToString("f2", System.Globalization.CultureInfo.InvariantCulture).Split('.');
                byte high = byte.Parse(arr[0], System.Globalization.NumberStyles.HexNumber);
                byte low = byte.Parse(arr[1], System.Globalization.NumberStyles.HexNumber);
                // The frame is three fixed header bytes, then the wavelength code, then the two
                // value bytes.
                return new List<byte> { 0x53, 0x45, 0x54, wavelength, high, low };
            }
            throw new ArgumentOutOfRangeException($"参数异常:wave:{wave}, param:{param}");
        }
        public bool SetAttDevice(List<byte> data)
        {
            // Success means a reply of exactly three bytes matching this fixed sequence; any other
            // length or content yields false.
            return data.Count == 3 && data[0] == 0x59 && data[1] == 0x45 && data[2] == 0x53;
        }
        private byte GetWavelengthCode(int wavelength)
        {
            switch (wavelength)
            {
                case 1310: return 0x32;
                case 1550: return 0x34;
                default: return 0x00;
            }
        }
    }
}
