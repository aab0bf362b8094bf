/*
 * Builds 16-byte request frames that start with 170 and a command byte, and checks the 16-byte
 * replies. Each request builder has a parser of the same name taking the reply as List<byte>,
 * named by its Analysis attribute. Parsers return a value or throw AnalysisException; they never
 * return false. Identify stores a caller's check in IdentifyMethod, and the Identify reply parser
 * later reads it, so the builder must run before its parser for a custom check to apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GLib.IO;

namespace GLib.Device
{
    /// <summary>
    /// Frame builders and reply parsers for the WG3015 power meter, using 16-byte frames starting
    /// with 170.
    /// </summary>
    public class ProtDev_OPM_WG3015 : IProtDev
    {
        #region 构造析构
        /// <summary>
        /// One shared instance, created on the first GetInstance call, so IdentifyMethod persists
        /// between calls.
        /// </summary>
        static ProtDev_OPM_WG3015 instance = null;

        private ProtDev_OPM_WG3015()
        {

        }

        public static ProtDev_OPM_WG3015 GetInstance()
        {
            return instance ?? (instance = new ProtDev_OPM_WG3015());
        }
        #endregion

        #region 通讯协议
        /// <summary>
        /// Stays set until the next Identify(Func) call; passing null restores the built-in reply
        /// test.
        /// </summary>
        public System.Func<List<byte>, bool> IdentifyMethod { get; set; }

        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Timeout(1000)]
        [Analysis("Identify")]
        public List<byte> Identify(System.Func<List<byte>, bool> identify)
        {
            IdentifyMethod = identify;


            return new List<byte> { 170, 0x30, 0x00, 0x00, 0x00 , 0x00, 0x00 , 0x00 , 0x00, 0x00, 0x00 , 0x00 , 0x00, 0x00, 0x00, 0x00, };
        }

        /// <summary>
        /// A false result from the custom check and an exception thrown inside it both end in the
        /// same AnalysisException, which carries the reply as hex.
        /// </summary>
        public bool Identify(List<byte> data)
        {
            try
            {
                // Once a custom check is set, the built-in header test is never tried, even when
                // the check returns false.
                if (IdentifyMethod != null)
                {
                    if (IdentifyMethod(data))
                        return true;
                }
                else if (data.Count == 16 && data[0] == 170 && data[1] == 0x30)
                    return true;
            }
            catch
            {

            }

            throw new AnalysisException("Identify Error: " + BitConverter.ToString(data.ToArray()));

        }
    
        // 支持的波长
        public int[] WavelengthArr { get { return new int[]
        {   850,
            1270,
            1300,
            1310,
            1490,
            1550,
            1577,
            1625
        }; } }

        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Timeout(2000)]
        [Analysis("GetPower")]
        public List<byte> GetPower()
        {
            return new List<byte> { 170, 0x01,
                0x00, 0x00, 0x00 , 0x00, 0x00 , 0x00 , 0x00, 0x00, 0x00 , 0x00 , 0x00, 0x00, 0x00, 0x00, };
        }

        public double GetPower(List<byte> data)
        {
            // Besides length and command byte, byte 2 must be zero, matching the request frame.
            if (data.Count != 16 || data[0] != 170 || data[1] != 0x01 || data[2] != 0x00)
                throw new AnalysisException(string.Format("返回值异常：{0}", BitConverter.ToString(data.ToArray())));

            // Byte 7 is the sign flag and bytes 8 and 9 hold the power as BCD, so 1, 0x12, 0x34
            // gives -12.34.
            var j = data[7];
            var a = data[8];
            var b = data[9];

            var re = (a >> 4) * 10 + (a & 0x0F) + (b >> 4) * 0.1 + (b & 0x0F) * 0.01;

            // Only the value 1 means negative; any other flag value is read as positive.
            return Convert.ToInt32(j) == 1 ? -re : re;
        }

        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Timeout(2000)]
        [Analysis("SetWavelength")]
        public List<byte> SetWavelength(int param)
        {
            // The wavelength is sent as its index in WavelengthArr; 1310 gives code 3.
            return new List<byte> { 170, 0x02, 0x01, 0x01, GetWavelengthCode(param), 0x00, 0x00, 0x00 , 0x00, 0x00, 0x00 , 0x00 , 0x00, 0x00, 0x00, 0x00, };
        }

        public bool SetWavelength(List<byte> data)
        {
            // Only the header bytes are checked, not the wavelength code in the reply.
            if (data.Count == 16 && data[0] == 170 && data[1] == 0x02 && data[2] == 0x01)
                return true;

            throw new AnalysisException(string.Format("返回值异常：{0}", BitConverter.ToString(data.ToArray())));
        }

        private byte GetWavelengthCode(int wavelength)
        {
            // An unsupported wavelength is refused before anything is sent.
            var index = WavelengthArr.ToList().IndexOf(wavelength);
            if (index < 0)
                throw new ArgumentOutOfRangeException(nameof(wavelength), "不是支持的波长");
            // The index is at most 7, so the value fits in one byte; code[0] is that low byte on a
            // little-endian machine.
            var code = BitConverter.GetBytes(index);

            return code[0];
        }

        #endregion
    }
}
