using System;
using System.Collections.Generic;
using GLib.IO;

namespace GLib.Device
{
    /// <summary>
    /// Attenuator variant that reuses the WG3020 frames but supports only 850 nm and encodes the
    /// attenuation with one decimal.
    /// </summary>
    public class ProtDev_ATT_WG3019:ProtDev_ATT_WG3020
    {
        protected ProtDev_ATT_WG3019() { }

        #region 构造析构
        static ProtDev_ATT_WG3019 instance = null;
        public static new ProtDev_ATT_WG3019 GetInstance()
        {
            // Lazily created singleton, separate from the base class instance; not guarded for
            // concurrent first calls.
            return instance ?? (instance = new ProtDev_ATT_WG3019());
        }
        #endregion

        #region 参数集
        // 支持的波长
        override  public int[] WavelengthArr { get { return new int[]
        {   850
        }; } }
        #endregion

        #region 通讯协议
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Timeout(2000)]
        [Analysis("SetAttValue")]
        override  public List<byte> SetAttValue(double param)
        {
            if (!CheckAttParam(param))
                throw new ArgumentOutOfRangeException("param", "衰减值超出范围");

            // Format "00.0" gives e.g. 12.3 -> "12.3", so index 0 is the tens digit, 1 the units
            // and 3 the tenths, skipping the decimal point.
            var str = param.ToString("00.0");  // 默认一位小数
            var a = Convert.ToByte(str.Substring(0, 1));
            var b = Convert.ToByte(str.Substring(1, 1));
            var c = Convert.ToByte(str.Substring(3, 1));

            // The tens digit sits alone in the first byte and units/tenths are packed as nibbles:
            // 12.3 gives att1 = 0x01, att2 = 0x23.
            var att1 = (byte)(a);
            var att2 = (byte)((b<<4) | c);

            return new List<byte> { 170, 0x02, 0x01, 0x00, att1, att2, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        }

        /// <summary>
        /// Sending mode with an empty frame: this model has one wavelength, so nothing is sent to
        /// the device. A zero timeout sends it once, instead of the inherited one that would resend
        /// it on every tick.
        /// </summary>
        [ProtocolMode(Protocol.ProtocolMode.Send)]
        [Timeout(0)]
        override public List<byte> SetWavelength(int param)
        {
            return new List<byte>();
        }
        #endregion

    }
}
