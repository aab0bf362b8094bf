/*
 * Builds and parses 16-byte frames for an attenuating device. Each frame starts with 170 followed
 * by a command byte. Each command is a pair: an attributed builder that returns the frame to send,
 * and a same-named overload taking the reply that returns a value or throws `AnalysisException`.
 * One shared instance per class comes from `GetInstance`, and subclasses override the wavelength
 * list and the set frames. The `Identify` builder stores a predicate on that instance for the
 * `Identify` parser to use, so the builder must run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GLib.IO;

namespace GLib.Device
{    
    public class ProtDev_ATT_WG3020:IProtDev_ATT
    {
        /// <summary>
        /// Protected so that instances come only from `GetInstance` or from subclasses.
        /// </summary>
        protected ProtDev_ATT_WG3020() { }

        #region 构造析构
        /// <summary>
        /// A subclass that declares its own field and `GetInstance` gets a separate instance.
        /// </summary>
        static ProtDev_ATT_WG3020 instance = null;
        public static ProtDev_ATT_WG3020 GetInstance()
        {
            return instance ?? (instance = new ProtDev_ATT_WG3020());
        }
        #endregion

        #region 参数集
        // 支持的波长
         public virtual int[] WavelengthArr { get { return new int[]
        {   1270,
            1310,
            1490,
            1550,
            1577,
            1625,
            1650
        }; } }

        /// <summary>
        /// Inclusive on both ends; NaN fails both comparisons and is rejected.
        /// </summary>
        public bool CheckAttParam(double param)
        {
            return param >= 0 && param <= 90;
        }
        #endregion

        #region 通讯协议
        /// <summary>
        /// Stays set after use, so it also applies to later `Identify` replies until replaced.
        /// </summary>
        public System.Func<List<byte>,bool> IdentifyMethod { get; set; }

        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Timeout(1000)]
        [Analysis("Identify")]
        public List<byte> Identify(System.Func<List<byte>,bool> identify)
        {
            // Passing null clears the predicate, so the parser falls back to the fixed header
            // check.
            IdentifyMethod = identify;

            return new List<byte> { 170, 0x30, 0x00, 0x00, 0x00, 0x00 , 0x00, 0x00, 0x00, 0x00
            , 0x00, 0x00 , 0x00 , 0x00, 0x00, 0x00,};
        }

        /// <summary>
        /// Never returns false: a rejected reply or an exception from the predicate ends in the
        /// throw below.
        /// </summary>
        public bool Identify(List<byte> data)
        {
            try
            {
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

            // The reply is shown as hex pairs such as "AA-30-00-…".
            throw new AnalysisException("Identify Error: " + BitConverter.ToString(data.ToArray()));

        }

        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Timeout(2000)]
        [Analysis("GetAttValue")]
        public List<byte> GetAttValue()
        {
            return new List<byte> { 170, 0x01, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
            , 0x00, 0x00 , 0x00 , 0x00, 0x00, 0x00,};
        }

        public double GetAttValue(List<byte> data)
        {
            // Only a 16-byte reply echoing 170 and command 0x01 is parsed.
            if (data.Count != 16 || data[0] != 170 || data[1] != 0x01)
                throw new AnalysisException(string.Format("返回值异常：{0}", BitConverter.ToString(data.ToArray())));

            // Bytes 13 and 14 hold four BCD digits: 0x12 and 0x34 give 10 + 2 + 0.3 + 0.04 =
            // 12.34, subject to floating-point rounding.
            byte att1 = data[13];
            byte att2 = data[14];

            return (att1 >> 4) * 10 + (att1 & 0x0F) + (att2 >> 4) * 0.1 + (att2 & 0x0F) * 0.01;
        }

        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Timeout(1000)]
        [Analysis("SetAttValue")]
        virtual public List<byte> SetAttValue(double param)
        {
            if (!CheckAttParam(param))
                throw new ArgumentOutOfRangeException("param", "衰减值超出范围");

            // Splits the value, rounded to hundredths, into four BCD digits: 12.34 gives a=1, b=2,
            // c=3, d=4, so att1 = 0x12 and att2 = 0x34. Rounding first keeps binary error, e.g.
            // 12.34 * 100 being just under 1234, and a carry such as 12.996 to 13.00 whole.
            var hundredths = (int)Math.Round(param * 100);
            // The 90 limit caps hundredths at 9000, so each digit fits in a nibble.
            var a = hundredths / 1000;
            var b = hundredths / 100 % 10;
            var c = hundredths / 10 % 10;
            var d = hundredths % 10;

            var att1 = (byte)((a << 4) | b);
            var att2 = (byte)((c << 4) | d);

            return new List<byte> { 170, 0x02, 0x02, 0x01, att1, att2, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        }

        public bool SetAttValue(List<byte> data)
        {
            // Checks only the header and command byte, so any 0x02 reply is accepted.
            if (data.Count == 16 && data[0] == 170 && data[1] == 0x02)
                return true;

            throw new AnalysisException(string.Format("返回值异常：{0}", BitConverter.ToString(data.ToArray())));
        }

        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Timeout(1000)]
        [Analysis("SetWavelength")]
        virtual public List<byte> SetWavelength(int param)
        {
            if (!WavelengthArr.Contains(param))
                throw new ArgumentOutOfRangeException("param", "不是支持的波长");

            // The frame carries the list position, not the wavelength: 1550 is sent as 3.
            var index = WavelengthArr.ToList().IndexOf(param);

            return new List<byte> { 170, 0x02, 0x01, 0x01, (byte)index, 0x00, 0x00, 0x00, 0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00 };
        }

        public bool SetWavelength(List<byte> data)
        {
            // Unlike the `SetAttValue` parser, this one also requires the sub-command byte 0x01.
            if (data.Count == 16 && data[0] == 170 && data[1] == 0x02 && data[2] == 0x01)
                return true;

            throw new AnalysisException(string.Format("返回值异常：{0}", BitConverter.ToString(data.ToArray())));
        }

        #endregion

    }
}
