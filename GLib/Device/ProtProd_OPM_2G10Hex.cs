/*
 * Builds and parses fixed 79-byte binary frames for a meter, layered on the PON text protocol
 * class. Each request method returns the frame to send and carries attributes for ask mode,
 * timeout and an Analysis string that matches the name of a reply-parsing method here. Builders
 * for history and threshold requests store the expected id in static fields, and the matching
 * parser compares the reply against it. So each reply must be parsed before the next request of
 * that kind is built, and that state is shared by every instance. Multi-byte fields are big-endian
 * and are byte-reversed around BitConverter, which fits a little-endian host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GLib.IO;
using static GLib.Device.Protocol;

namespace GLib.Device
{
    public class ProtProd_OPM_2G10Hex : ProtProd_OPM_PON
    {
        internal static ProtProd_OPM_2G10Hex instance = null;
        /// <summary>
        /// Zero-based threshold index of the last SetThreshold request; the reply check wants byte
        /// 2 to equal 0xA0 plus this value.
        /// </summary>
        private static int _setthdId = 0;
        /// <summary>
        /// Zero-based threshold index of the last GetThreshold request; for example, thdId 3 stores
        /// 2, and the parser then wants 0xA2 in byte 2.
        /// </summary>
        private static int _getthdId = 0;
        /// <summary>
        /// Last requested history index plus one, which GetHistory(List&lt;byte&gt;) requires in
        /// reply bytes 5–6; for example, requesting hid 4 expects id 5.
        /// </summary>
        private static int _gethisId = 0;

        /// <summary>
        /// Maps the wavelength index in history reply byte 8 to nanometres by position: 0 is 850
        /// and 7 is 1625. An index of 8 or more throws from the list indexer instead of raising an
        /// AnalysisException.
        /// </summary>
        private readonly List<int> _waveIdArray = new List<int>
        {
            850, //850
            1270, //1270
            1300, //1300
            1310, //1310
            1490, //1490
            1550, //1550
            1577, //1577
            1625 //1625
        };

        internal ProtProd_OPM_2G10Hex()
            : base()
        {
        }

        public static ProtProd_OPM_2G10Hex GetInstance()
        {
            // Returns the shared instance if one is set; otherwise it returns a new object on each
            // call, because the result is not stored back.
            return instance ?? new ProtProd_OPM_2G10Hex();
        }


        #region 无需实现

        /// <summary>
        /// The methods in this group carry FuncDisable and only delegate to the base, so they build
        /// the base text commands. This GetPower is declared without override and hides the base
        /// method of the same signature.
        /// </summary>
        [FuncDisable]
        public List<byte> GetPower(string wavelength, Func<string, bool> verify)
        {
            return base.GetPower(wavelength, verify);
        }

        [FuncDisable]
        public override List<byte> EnterSetMode()
        {
            return base.EnterSetMode();
        }

        [FuncDisable]
        public override List<byte> SetLevel(int level)
        {
            return base.SetLevel(level);
        }

        [FuncDisable]
        public override List<byte> SetRatio(double param)
        {
            return base.SetRatio(param);
        }

        [FuncDisable]
        public override List<byte> SetAutoPowerOff(bool isAutoOff)
        {
            return base.SetAutoPowerOff(isAutoOff);
        }

        [FuncDisable]
        public override List<byte> GetProductName()
        {
            return base.GetProductName();
        }

        [FuncDisable]
        public override List<byte> SetIso(string isolation)
        {
            return base.SetIso(isolation);
        }

        [FuncDisable]
        public override List<byte> GetSN()
        {
            return base.GetSN();
        }

        [FuncDisable]
        public override List<byte> CalSave()
        {
            return base.CalSave();
        }

        [FuncDisable]
        public override List<byte> ExitSetMode()
        {
            return base.ExitSetMode();
        }

        [FuncDisable]
        public override List<byte> SetLinearPoint(int point_1or2, double power)
        {
            return base.SetLinearPoint(point_1or2, power);
        }

        [FuncDisable]
        public override List<byte> SetProductName(string param)
        {
            return base.SetProductName(param);
        }

        [FuncDisable]
        public override List<byte> SetSN(string param)
        {
            return base.SetSN(param);
        }

        [FuncDisable]
        public override List<byte> SetTime()
        {
            return base.SetTime();
        }

        [FuncDisable]
        public override List<byte> SetWavelength(string wavelength, Func<string, bool> verify)
        {
            return base.SetWavelength(wavelength, verify);
        }

        [FuncDisable]
        public override List<byte> WipeEEPROM()
        {
            return base.WipeEEPROM();
        }

        [FuncDisable]
        public override List<byte> WipeHistory()
        {
            return base.WipeHistory();
        }

        [FuncDisable]
        public override List<byte> WipeRatio()
        {
            return base.WipeRatio();
        }

        #endregion

        #region 公共方法

        [ProtocolMode(ProtocolMode.Ask)]
        [Analysis("Identify2G10")]
        [Timeout(2000)]
        public override List<byte> Identify(Func<List<byte>, bool> identify)
        {
            // The caller's check is used when one is given; otherwise Identify2G10 judges the
            // reply.
            IdentifyMethod = identify ?? Identify2G10;
            // The frame is 79 bytes: 0xAA 0xAA followed by zeros. Save sends the same bytes and
            // uses the same parser.
            List<byte> data = Enumerable.Repeat((byte)0x00, 79).ToList();
            data[0] = 0xAA;
            data[1] = 0xAA;
            return data;
        }

        /// <summary>
        /// Identify 2g10
        /// data 返回 79 byte
        /// [0] = 0xAA
        /// [1] = 0x00
        /// [2..78] = 0x00
        /// @param 1：data
        /// </summary>
        /// <returns>Identify Result</returns>
        public bool Identify2G10(List<byte> data)
        {
            // Only the length and the first two bytes are checked, so any reply of 79 or more
            // bytes starting 0xAA 0x00 passes. A mismatch throws instead of returning false.
            if (data.Count >= 79 && data[0] == 0xAA && data[1] == 0x00)
            {
                return true;
            }

            throw new AnalysisException($"返回值异常：{BitConverter.ToString(data.ToArray())}");
        }

        /// <summary>
        /// GetHistoryCount
        /// 发送 79 byte
        /// [0] = 0xAA
        /// [1] = 0x50
        /// [2..78] = 0x00
        /// </summary>
        /// <returns></returns>
        [ProtocolMode(ProtocolMode.Ask)]
        [Analysis("GetHistoryCount")]
        [Timeout(2000)]
        public override List<byte> GetHistoryCount()
        {
            List<byte> msg = Enumerable.Repeat((byte)0x00, 79).ToList();
            msg[0] = 0xAA;
            msg[1] = 0x50;
            return msg;
        }

        /// <summary>
        /// GetHistoryCount
        /// 返回 79 byte
        /// [0] = 0xAA
        /// [1] = 0x00
        /// [3] = 0x00
        /// [4] = 0x00
        /// [5] High History Data Count
        /// [6] Low History Data Count
        /// [7..78] = 0x00
        /// @param 1：data
        /// </summary>
        /// <returns></returns>
        public override int GetHistoryCount(List<byte> data)
        {
            if (data.Count >= 79 && data[0] == 0xAA && data[1] == 0x00)
            {
                // Bytes 5–6 hold a big-endian count; reversing them suits BitConverter.ToInt16, so
                // 0x01 0x2C gives 300. ToInt16 is signed, so a high byte of 0x80 or more gives a
                // negative count.
                return BitConverter.ToInt16(data.Skip(5).Take(2).Reverse().ToArray(), 0);
            }

            throw new AnalysisException($"返回值异常：{BitConverter.ToString(data.ToArray())}");
        }

        /// <summary>
        /// GetHistory
        /// 发送 79 byte
        /// [0] = 0xAA
        /// [1] = 0x51
        /// [2] = History ID High
        /// [3] = History ID Low
        /// [4..78] = 0x00
        /// @param 1：hid
        /// </summary>
        /// <returns></returns>
        [ProtocolMode(ProtocolMode.Ask)]
        [Analysis("GetHistory")]
        [Timeout(2000)]
        public override List<byte> GetHistory(int hid)
        {
            // Only indexes 0 to 999 are accepted; any other value throws before any state changes.
            if (hid <= 999 && hid >= 0)
            {
                // The expected reply id is one above the requested index, so hid 0 must be
                // answered with id 1.
                _gethisId = hid + 1;
                List<byte> msg = new List<byte> { 0xAA, 0x51 };
                // The reversed Int16 gives big-endian bytes 2–3; for example, 300 becomes 0x01
                // 0x2C. With 2 + 2 + 75 bytes, the frame is 79 bytes long.
                msg.AddRange(BitConverter.GetBytes(Convert.ToInt16(hid)).Reverse());
                msg.AddRange(Enumerable.Repeat((byte)0x00, 75));
                return msg;
            }

            throw new ArgumentException("hid");
        }

        /// <summary>
        /// GetHistory
        /// 返回 79 byte
        /// [0] = 0xAA
        /// [1] = 0x00
        /// [5] History ID High
        /// [6] History ID Low
        /// [7] history range index
        /// [8] history wavelength index
        /// [10..13] / [20..23] Power Reference IEEE754 Format Data
        /// [15..18] / [25..28] History Power IEEE754 Format Data
        /// 
        /// 返回值：
        /// String[0] 波长
        /// String[1] 参考值
        /// String[2] 功率值
        /// String[3] 是否启用参考值
        /// String[4] 功能类型
        /// @param 1：data
        /// </summary>
        /// <returns></returns>
        public override IEnumerable<string> GetHistory(List<byte> data)
        {
            if (data.Count >= 79 && data[0] == 0xAA && data[1] == 0x00)
            {
                // The reply id is read big-endian from bytes 5–6, the same way as the history
                // count.
                int id = BitConverter.ToInt16(data.Skip(5).Take(2).Reverse().ToArray(), 0);

                // A reply for any index other than the one last requested is rejected, even if the
                // frame is otherwise well formed.
                if (id != _gethisId)
                {
                    throw new AnalysisException($"返回值异常：{BitConverter.ToString(data.ToArray())}");
                }

                List<string> ret = new List<string>();

                // Byte 8 is the wavelength index; the first entry of the result is that wavelength
                // with "nm" appended, for example "1310nm".
                byte wid = data[8];
                int wave = _waveIdArray[wid];
                ret.Add($"{wave}nm");

                byte range = data[7];
                //如果波长大于1490 则从20开始计算数值
                int num = wave <= 1490 ? 10 : 20;

                // Wavelengths 850–1490 read the reference float at bytes 10–13, and 1550–1625 at
                // bytes 20–23; the power float lies 5 bytes later, at 15–18 or 25–28.
                var ref_byte = data.Skip(num).Take(4).Reverse().ToArray();

                // Any range byte other than 0, 1 or 2 adds nothing here, so the list then holds
                // only the wavelength and the trailing "0".
                switch (range)
                {
                    case 0:
                        {
                            // Math.Pow(10, Math.Log10(x)) returns x within rounding, so range 0
                            // reports the raw float; for example, 0.5 gives "0.50". Zero gives
                            // "0.00", and a negative float gives "NaN".
                            var power = Math.Pow(10, Math.Log10(BitConverter.ToSingle(ref_byte, 0)));
                            ret.Add(power.ToString("f2", System.Globalization.CultureInfo.InvariantCulture));
                            ret.Add("0"); //功率值
                            ret.Add("0"); //未启用
                            break;
                        }
                    case 1: //dbm范围
                        {
                            // The linear float becomes dBm by 10·log10; for example, 0.001 gives
                            // "-30.00". Zero gives "-Infinity".
                            var power = 10 * Math.Log10(BitConverter.ToSingle(ref_byte, 0));
                            ret.Add(power.ToString("f2", System.Globalization.CultureInfo.InvariantCulture));
                            ret.Add("0"); //功率值
                            // The fourth entry is "2" for range 1, "1" for range 2 and "0" for
                            // range 0.
                            ret.Add("2");
                            break;
                        }
                    case 2: //db范围
                        {
                            var power = 10 * Math.Log10(BitConverter.ToSingle(ref_byte, 0));
                            // Range 2 also reads the power float. Both values go to dB, the second
                            // entry is reference minus power, and the third entry is the power;
                            // for example, -10 and -25 give "15.00" and "-25.00".
                            var power_byte = data.Skip(num + 5).Take(4).Reverse().ToArray();
                            var db = 10 * Math.Log10(BitConverter.ToSingle(power_byte, 0));
                            ret.Add((power - db).ToString("f2", System.Globalization.CultureInfo.InvariantCulture));
                            ret.Add(db.ToString("f2", System.Globalization.CultureInfo.InvariantCulture));
                            ret.Add("1");
                            break;
                        }
                }

                // The fifth entry, the function type, is always "0" for every range.
                ret.Add("0");
                return ret;
            }

            throw new AnalysisException($"返回值异常：{BitConverter.ToString(data.ToArray())}");
        }

        /// <summary>
        /// GetThreshold
        /// 发送 79 byte
        /// [0] 0xAA
        /// [1] 0x40
        /// [2] Threshold_ID_Index
        /// [3] 0x00
        /// [4] 0x00
        /// [5..78] 0x00
        /// @param 1：thdId
        /// </summary>
        /// <param name="thdId">thdId</param>
        [ProtocolMode(ProtocolMode.Ask)]
        [Analysis("GetThreshold")]
        [Timeout(2000)]
        public List<byte> GetThreshold(int thdId)
        {
            // Threshold ids 1–10 are sent zero-based as 0–9 in byte 2. Out-of-range ids throw
            // without touching _getthdId.
            if (thdId <= 10 && thdId >= 1)
            {
                _getthdId = thdId - 1;
                List<byte> msg = Enumerable.Repeat((byte)0x00, 79).ToList();
                msg[0] = 0xAA;
                msg[1] = 0x40;
                msg[2] = Convert.ToByte(thdId - 1);
                return msg;
            }

            throw new ArgumentException("thdId");
        }

        /// <summary>
        /// GetThreshold
        /// 返回 79 byte
        /// [0] 0xAA
        /// [1] 0x00
        /// [2] Threshold_ID_Index + 0xA0
        /// [3..4] 0x00
        /// [5..76] 18 Threshold IEEE754 Format Data
        /// 
        /// @param 1：data
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public List<float> GetThreshold(List<byte> data)
        {
            // The reply must echo the requested index plus 0xA0 in byte 2, which ties it to the
            // last GetThreshold call.
            if (data.Count >= 79 && data[0] == 0xAA && data[1] == 0x00 && data[2] == 0xA0 + _getthdId)
            {
                List<float> ret = new List<float>();

                // Eighteen big-endian floats are read in 4-byte steps from byte 5 (bytes 5–76).
                // Each linear value is turned into dB by 10·log10, so 0.01 becomes -20.
                for (int i = 0; i < 18; i++)
                {
                    var bytes = data.Skip(5 + i * 4).Take(4).Reverse().ToArray();
                    ret.Add(Convert.ToSingle(10 * Math.Log10(BitConverter.ToSingle(bytes, 0))));
                }

                return ret;
            }
            else
            {
                throw new AnalysisException($"返回值异常：{BitConverter.ToString(data.ToArray())}");
            }
        }

        /// <summary>
        /// SetThreshold
        /// 发送 79 byte
        /// [0] 0xAA
        /// [1] 0x41
        /// [2] Threshold_ID_Index
        /// [3] 0x00
        /// [4] 0x00
        /// [5..8] 850 Threshold IEEE754 Format Data
        /// [9..12] 1270 Threshold IEEE754 Format Data
        /// .
        /// .   //18 Threshold Name * 4 = 72 byte
        /// .
        /// [77] 0x00
        /// [78] 0x00
        /// @param 1：thdId
        /// @param 2：thdList
        /// </summary>
        /// <param name="thdId"></param>
        /// <param name="thdList"></param>
        [ProtocolMode(ProtocolMode.Ask)]
        [Analysis("SetThreshold")]
        [Timeout(4000)]
        public List<byte> SetThreshold(int thdId, List<float> thdList)
        {
            // Both the id range and an exact count of 18 values are checked before _setthdId is
            // updated.
            if (thdId <= 10 && thdId >= 1)
            {
                if (thdList.Count == 18)
                {
                    _setthdId = thdId - 1;

                    var msg = new List<byte>();
                    msg.AddRange(new List<byte> { 0xAA, 0x41, Convert.ToByte(thdId - 1), 0x00, 0x00 });
                    // Each dB value is turned back to linear with 10^(v/10), so -20 gives 0.01,
                    // and is written as a big-endian float. The frame is 5 header bytes + 72 + 2
                    // padding = 79 bytes.
                    thdList.ForEach(v => { msg.AddRange(BitConverter.GetBytes(Convert.ToSingle(Math.Pow(10, v / 10))).Reverse()); });
                    msg.Add(0x00);
                    msg.Add(0x00);

                    return msg;
                }
                else
                {
                    throw new ArgumentException("thdList");
                }
            }
            else
            {
                throw new ArgumentException("thdId");
            }
        }

        /// <summary>
        /// SetThreshold
        /// 返回 79 byte
        /// [0] 0xAA
        /// [1] 0x00
        /// [2] Threshold_ID_Index + 0xA0
        /// 
        /// @param 1：data
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool SetThreshold(List<byte> data)
        {
            // Success requires a 0xAA 0x00 reply whose byte 2 is 0xA0 plus the index of the last
            // SetThreshold request. Otherwise it throws.
            if (data.Count >= 79 && data[0] == 0xAA && data[1] == 0x00 && data[2] == 0xA0 + _setthdId)
            {
                return true;
            }

            throw new AnalysisException($"返回值异常：{BitConverter.ToString(data.ToArray())}");
        }

        /// <summary>
        /// Save
        /// 发送 79 byte
        /// [0] = 0xAA
        /// [1] = 0xAA
        /// [2..78] = 0x00
        /// 
        /// 接收 79 byte
        /// [0] = 0xAA
        /// [1] = 0x00
        /// [2..78] = 0x00
        /// </summary>
        /// <returns></returns>
        [ProtocolMode(ProtocolMode.Ask)]
        [Analysis("Identify2G10")]
        [Timeout(10000)]
        public List<byte> Save()
        {
            // The frame is identical to the one Identify builds, and the reply is judged by
            // Identify2G10, so success only means a 79-byte reply starting 0xAA 0x00. The timeout
            // is much longer than for the other requests.
            List<byte> data = Enumerable.Repeat((byte)0x00, 79).ToList();
            data[0] = 0xAA;
            data[1] = 0xAA;
            return data;
        }
        #endregion

    }
}
