/*
 * Builds the text commands sent to a FHO1000 device and parses the device's replies. Each command
 * method returns one newline-terminated line as UTF-8 bytes, and its attributes pair it with a
 * reply parser (named through nameof), a protocol mode and a timeout. Each parser decodes the
 * reply as UTF-8 and matches it with a regular expression. A parser either returns a value or
 * throws AnalysisException carrying the raw reply text; exceptions raised inside the try blocks
 * are swallowed and turned into that exception. The single shared instance also holds
 * IdentifyMethod, which Identify(Func) stores and Identify(List<byte>) reads, so those two must
 * run in that order.
 */
using GLib.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace GLib.Device
{
    public class ProtProd_FHO1000 : IProtProd_OTDR, IProtProd_OPM
    {
        /// <summary>
        /// Created by the first GetInstance call; every later call returns this same object, so
        /// IdentifyMethod is shared by all its users.
        /// </summary>
        private static ProtProd_FHO1000 instance;
        public int[] OPMWavelengthArr { get; } = new int[] { 850, 1300, 1310, 1490, 1550, 1625, 1650 };
        /// <summary>
        /// Protected, so outside code gets the object through GetInstance, while subclasses can
        /// still construct their own.
        /// </summary>
        protected ProtProd_FHO1000() { }
        public static ProtProd_FHO1000 GetInstance()
        {
            return instance ?? (instance = new ProtProd_FHO1000());
        }

        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Analysis(nameof(IsOk))]
        [Timeout(2000)]
        public List<byte> EnterSetMode()
        {
            return Encoding.UTF8.GetBytes("at_factory_mode\n").ToList();
        }

        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Analysis(nameof(IsOk))]
        [Timeout(2000)]
        public List<byte> SetEchoClose()
        {
            return Encoding.UTF8.GetBytes("sys echo close\n").ToList();
        }

        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Analysis(nameof(IsOk))]
        [Timeout(2000)]
        public List<byte> CalSave()
        {
            return Encoding.UTF8.GetBytes("cal save\n").ToList();
        }

        /// <summary>
        /// Unanchored: "ok" followed by a line break anywhere in the reply is enough, so text
        /// before or after it is accepted. This method never returns false; a mismatch throws
        /// instead.
        /// </summary>
        public bool IsOk(List<byte> data)
        {
            var xml = Encoding.UTF8.GetString(data.ToArray());
            var isMatch = @"ok[\r\n]+";
            try
            {
                if (Regex.IsMatch(xml, isMatch))
                {
                    return true;
                }
            }
            catch { }
            // Reached both when the pattern does not match and when matching throws.
            throw new AnalysisException("返回值异常：" + xml);
        }

        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Analysis(nameof(CalStop))]
        [Timeout(2000)]
        public List<byte> ExitSetMode()
        {
            return Encoding.UTF8.GetBytes("at_user_mode\n").ToList();
        }

        /// <summary>
        /// Besides "ok", the reply to leaving factory mode must contain the "msh /&gt;" prompt
        /// after the line breaks, or the call fails.
        /// </summary>
        public bool CalStop(List<byte> data)
        {
            var xml = Encoding.UTF8.GetString(data.ToArray());
            var isMatch = @"ok[\r\n]+msh />([\r\n])*";
            try
            {
                if (Regex.IsMatch(xml, isMatch))
                {
                    return true;
                }
            }
            catch { }
            throw new AnalysisException("返回值异常：" + xml);
        }

        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Analysis(nameof(GetSoftVer))]
        [Timeout(2000)]
        public List<byte> GetSoftVer()
        {
            return Encoding.UTF8.GetBytes("softversion\n").ToList();
        }

        /// <summary>
        /// Needs exactly four "key:value" lines and pairs keys and values by position. Because the
        /// lookbehind ends at the colon, the value must follow the colon with no space, while
        /// spaces are allowed before it: "hw :V1\r\n" gives key "hw", value "V1". A repeated key
        /// makes Dictionary.Add throw, which surfaces as AnalysisException.
        /// </summary>
        public Dictionary<string, object> GetSoftVer(List<byte> data)
        {
            var matchContent = @"(?<=[\S ]+:)[\S]+(?=[\r\n]+)";
            var matchKey = @"[\S]+(?= *:)";
            var xml = Encoding.UTF8.GetString(data.ToArray());
            try
            {
                var contentMatch = Regex.Matches(xml, matchContent);
                var keyMatch = Regex.Matches(xml, matchKey);

                if (contentMatch != null && contentMatch.Count == 4 && keyMatch.Count == 4)
                {
                    var contentArr = contentMatch.Cast<Match>().Select(x => x.Value).ToArray();
                    var keyArr = keyMatch.Cast<Match>().Select(x => x.Value).ToArray();
                    Dictionary<string, object> res = new Dictionary<string, object>();

                    for (int i = 0; i < contentMatch.Count; i++)
                    {
                        res.Add(keyArr[i], contentArr[i]);
                    }
                    return res;
                }
            }
            catch { }
            throw new AnalysisException("返回值异常：" + xml);
        }

        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Analysis(nameof(GetDrvInfo))]
        [Timeout(2000)]
        public List<byte> GetDrvInfo()
        {
            return Encoding.UTF8.GetBytes("drv info\n").ToList();
        }

        /// <summary>
        /// Expects exactly nine "name = digits" lines, with the digits directly after " = " and
        /// then a line break. Keys are upper-cased, and values stay strings: "vbra = 450\r\n"
        /// becomes VBRA -&gt; "450". A tenth entry, OPT, is taken from the alphanumeric word after
        /// "OPT is " and before a comma, anywhere after the text VBRA, so the result holds ten
        /// entries.
        /// </summary>
        public Dictionary<string, object> GetDrvInfo(List<byte> data)
        {
            var xml = Encoding.UTF8.GetString(data.ToArray());
            var matchContent = @"(?<=[\S \r\n]+ = )[\d]+(?=[\r\n]+)";
            var matchSample = @"(?<=VBRA[\S \r\n]+OPT is )[a-zA-Z0-9]+(?=,[\S ]+[\r\n]+)";
            var matchKey = @"[\S]+(?= =)";
            try
            {
                var sampleMatch = Regex.Match(xml, matchSample);
                var contentMatch = Regex.Matches(xml, matchContent);
                var keyMatch = Regex.Matches(xml, matchKey);
                if (sampleMatch.Success && contentMatch != null && contentMatch.Count == 9 && keyMatch.Count == 9)
                {
                    var sample = sampleMatch.Value;
                    var contentArr = contentMatch.Cast<Match>().Select(x => x.Value).ToList();
                    var keyArr = keyMatch.Cast<Match>().Select(x => x.Value.ToUpper()).ToList();
                    contentArr.Add(sample);
                    keyArr.Add("OPT");
                    Dictionary<string, object> res = new Dictionary<string, object>();

                    for (int i = 0; i < contentArr.Count; i++)
                    {
                        res.Add(keyArr[i], contentArr[i]);
                    }
                    return res;

                }
            }
            catch { }
            throw new AnalysisException("返回值异常：" + xml);
        }

        /// <summary>
        /// Stays set after use, so later Identify replies are judged by the same check until it is
        /// replaced; when it is null, IsOk is used.
        /// </summary>
        public Func<List<byte>, bool> IdentifyMethod { get; set; }
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Analysis(nameof(Identify))]
        [Timeout(2000)]
        public List<byte> Identify(Func<List<byte>, bool> identify)
        {
            IdentifyMethod = identify;
            return SetEchoClose();
        }
        /// <summary>
        /// A custom check that returns false falls through to the throw, so this method either
        /// returns true or throws.
        /// </summary>
        public bool Identify(List<byte> data)
        {
            try
            {
                if (IdentifyMethod != null)
                {
                    if (IdentifyMethod(data))
                    {
                        return true;
                    }
                }
                else
                {
                    if (IsOk(data)) return true;
                }
            }
            catch { }
            throw new AnalysisException("Identify Error: " + Encoding.UTF8.GetString(data.ToArray()));
        }

        [Analysis(nameof(CheckOk))]
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Timeout(2000)]
        public List<byte> SetOPT(string param)
        {
            param = param ?? string.Empty;
            if (Regex.IsMatch(param, @"MLP[\d]{4}"))
            {
                return Encoding.UTF8.GetBytes("opt " + param + "\n").ToList();
            }
            else
            {
                throw new ArgumentOutOfRangeException("该激光器不支持：" + param);
            }
        }
        [Analysis(nameof(CheckOk))]
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Timeout(2000)]
        public List<byte> SetSN(string param)
        {
            param = param ?? string.Empty;
            if (Regex.IsMatch(param, @"^E1FHA\d{5}"))
            {
                return Encoding.UTF8.GetBytes("sys sn " + param + "\n").ToList();
            }
            else
            {
                throw new ArgumentOutOfRangeException("SN格式不正确：" + param);
            }
        }
        [Analysis(nameof(CheckOk))]
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Timeout(2000)]
        public List<byte> SetSupportedWavelength(long param)
        {
            if (param <= 16383 && param > 0)
            {
                return Encoding.UTF8.GetBytes(string.Format("sys wavesel {0}\n", param)).ToList();
            }
            else
            {
                throw new ArgumentOutOfRangeException("超出范围：" + param);
            }
        }

        [Analysis(nameof(CheckOk))]
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Timeout(2000)]
        public List<byte> SetTime()
        {
            // Sent as two-digit year, month, day, hour, minute, second from local time, e.g. "24
            // 03 07 09 05 01". The clock is read once, so all fields are of one moment.
            var now = DateTime.Now;
            var param = string.Format("{0} {1} {2} {3} {4} {5}", now.ToString("yy"), now.Month.ToString("00"), now.Day.ToString("00"), now.Hour.ToString("00"), now.Minute.ToString("00"), now.Second.ToString("00"));
            return Encoding.UTF8.GetBytes("sys_time " + param + "\n").ToList();
        }

        [Analysis(nameof(CheckOk))]
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Timeout(2000)]
        public List<byte> SetVBRA(int param)
        {
            if (param < 500 && param > 400)
            {
                return Encoding.UTF8.GetBytes(string.Format("drv VBRA {0}\n", param)).ToList();
            }
            else
            {
                throw new ArgumentOutOfRangeException("超出范围：" + param);
            }
        }
        [Analysis(nameof(CheckOk))]
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Timeout(2000)]
        public List<byte> SetWavelength(string wavelength, Func<string, bool> verify)
        {
            if (verify(wavelength))
            {
                return Encoding.UTF8.GetBytes("set wavelength[" + wavelength + "]\n").ToList();
            }
            else
            {
                throw new ArgumentOutOfRangeException("该波长不支持：" + wavelength);
            }
        }
        [Analysis(nameof(CheckOk))]
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Timeout(5000)]
        public List<byte> SetRatio(double param)
        {
            // Exclusive range; the value is rounded to one decimal place and written with a dot.
            if (param > -100 && param < 50)
            {
                return Encoding.UTF8.GetBytes(string.Format(System.Globalization.CultureInfo.InvariantCulture, "set power[{0}]\n", Math.Round(param, 1))).ToList();
            }
            else
            {
                throw new ArgumentOutOfRangeException("超出范围：" + param);
            }
        }
        [Analysis(nameof(CheckOk))]
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Timeout(2000)]
        public List<byte> SetSupportLanguage(long param)
        {
            // Same 1 to 16383 range as SetSupportedWavelength; GetSupportedLanguage reads the
            // value back in hex.
            if (param <= 16383 && param > 0)
            {
                return Encoding.UTF8.GetBytes(string.Format("sys language {0}\n", param)).ToList();
            }
            else
            {
                throw new ArgumentOutOfRangeException("超出范围：" + param);
            }
        }



        /// <summary>
        /// Stricter than IsOk: the whole reply must be "ok" followed only by line breaks, so any
        /// other text before or after it fails.
        /// </summary>
        public bool CheckOk(List<byte> data)
        {
            var xml = Encoding.UTF8.GetString(data.ToArray());
            var isMatch = @"^ok[\r\n]+$";
            try
            {
                if (Regex.IsMatch(xml, isMatch))
                {
                    return true;
                }
            }
            catch { }
            throw new AnalysisException("返回值异常：" + xml);
        }

        /// <summary>
        /// The calibration commands get longer timeouts, and their replies go to GetLongTermSet,
        /// the only parser here that can return false.
        /// </summary>
        [Analysis(nameof(GetLongTermSet))]
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Timeout(30000)]
        public List<byte> CalAMP()
        {
            return Encoding.UTF8.GetBytes("drv calamp\n").ToList();
        }

        [Analysis(nameof(GetLongTermSet))]
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Timeout(120000)]
        public List<byte> CalATT()
        {
            return Encoding.UTF8.GetBytes("drv att_cal\n").ToList();
        }
        [Analysis(nameof(GetLongTermSet))]
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Timeout(120000)]
        public List<byte> CalInner()
        {
            return Encoding.UTF8.GetBytes("drv inner\n").ToList();
        }
        [Analysis(nameof(GetLongTermSet))]
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Timeout(120000)]
        public List<byte> CalRef()
        {
            return Encoding.UTF8.GetBytes("drv att_ref\n").ToList();
        }
        public bool GetLongTermSet(List<byte> data)
        {
            var xml = Encoding.UTF8.GetString(data.ToArray());
            // Long calibration replies must begin with "rcv ok" and end in a bracketed status tag
            // followed by line breaks; any of [ok], [err], [Error] or [warning] counts as a
            // complete reply, and only a last tag of [ok] counts as passed.
            var isMatch = @"^rcv ok[\r\n \S]+(\[ok]|\[err]|\[Error]|\[warning])[ \S]+([\r\n]+$)";
            try
            {
                // The tag must be followed on its line by at least one more character before the
                // final line breaks, e.g. "rcv ok\r\n...[ok] done\r\n" returns true, while
                // "[warning] x\r\n" at the end returns false.
                var match = Regex.Match(xml, isMatch);
                if (match.Success)
                {
                    return match.Groups[1].Value == "[ok]";
                }
            }
            catch { }
            throw new AnalysisException("返回值异常：" + xml);
        }


        [Analysis(nameof(GetSingleRowByteString))]
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Timeout(2000)]
        public List<byte> GetSupportedWavelength()
        {
            return Encoding.UTF8.GetBytes("sys wavesel\n").ToList();
        }

        [Analysis(nameof(GetSingleRowByteString))]
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Timeout(2000)]
        public List<byte> GetSupportedLanguage()
        {
            return Encoding.UTF8.GetBytes("sys language\n").ToList();
        }
        /// <summary>
        /// Reads a reply that starts with "0x", has one to four hex digits and then a line break;
        /// five digits fail because the lookahead no longer meets a line break. The digits are
        /// split into bytes from the right and stored lowest byte first, then read with
        /// BitConverter, which gives the right value on little-endian machines.
        /// </summary>
        public long GetSingleRowByteString(List<byte> data)
        {
            var xml = Encoding.UTF8.GetString(data.ToArray());
            var matchContent = @"^0x[\dABCDEFabcdef]{1,4}(?=[\r\n]+)";
            try
            {
                var contentMatch = Regex.Match(xml, matchContent);
                if (contentMatch.Success)
                {
                    var value = contentMatch.Value.Replace("0x", "");
                    var isOdd = value.Length % 2 == 1;
                    byte[] valueByte = new byte[8] { 0, 0, 0, 0, 0, 0, 0, 0 };
                    // Worked examples: "3FFF" (even) gives bytes [0xFF, 0x3F] = 16383. "1FF" (odd)
                    // takes "1" alone as the top byte and then "FF", giving [0xFF, 0x01] = 511.
                    var length = isOdd ? value.Length / 2 + 1 : value.Length / 2;
                    // A single digit such as "A" goes straight into the lowest byte, giving 10.
                    if (value.Length == 1)
                    {
                        valueByte[0] = Convert.ToByte(value, 16);
                    }
                    else
                    {
                        for (int i = 0; i < length; i++)
                        {
                            int sectionLength = 2;
                            int start = i * 2;
                            if (isOdd)
                            {
                                sectionLength = i == 0 ? 1 : 2;
                                start = i == 0 ? 0 : i * 2 - 1;
                            }
                            var temp = Convert.ToByte(value.Substring(start, sectionLength), 16);
                            valueByte[length - 1 - i] = temp;
                        }
                    }
                    return BitConverter.ToInt64(valueByte, 0);
                }
            }
            catch { }
            throw new AnalysisException("返回值异常：" + xml);
        }

        [Analysis(nameof(GetSingleRowString))]
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Timeout(2000)]
        public List<byte> GetSN()
        {
            return Encoding.UTF8.GetBytes("sys sn\n").ToList();
        }
        [Analysis(nameof(GetSingleRowInt))]
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Timeout(2000)]
        public List<byte> GetVBRA()
        {
            return Encoding.UTF8.GetBytes("drv VBRA\n").ToList();
        }
        /// <summary>
        /// Takes the first run of non-space characters that is directly followed by a line break,
        /// so "VBRA 450\r\n" yields 450. A token that is not an integer makes Convert throw, and
        /// that becomes AnalysisException.
        /// </summary>
        public int GetSingleRowInt(List<byte> data)
        {
            var xml = Encoding.UTF8.GetString(data.ToArray());
            var isMatch = @"\S+(?=[\r\n]+)";
            try
            {
                var match = Regex.Match(xml, isMatch);
                if (match.Success)
                {
                    return Convert.ToInt32(match.Value);
                }
            }
            catch { }
            throw new AnalysisException("返回值异常：" + xml);
        }
        /// <summary>
        /// Same token rule as GetSingleRowInt but returns the text unconverted, e.g. the serial
        /// number reply.
        /// </summary>
        public string GetSingleRowString(List<byte> data)
        {
            var xml = Encoding.UTF8.GetString(data.ToArray());
            var isMatch = @"\S+(?=[\r\n]+)";
            try
            {
                var match = Regex.Match(xml, isMatch);
                if (match.Success)
                {
                    return match.Value;
                }
            }
            catch { }
            throw new AnalysisException("返回值异常：" + xml);
        }

        [Analysis(nameof(GetPower))]
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Timeout(5000)]
        public List<byte> GetPower(string wavelength, Func<string, bool> verify)
        {
            if (verify(wavelength))
            {
                return Encoding.UTF8.GetBytes("get power[" + wavelength + "]\n").ToList();
            }
            else
            {
                throw new ArgumentOutOfRangeException("该波长不支持：" + wavelength);
            }
        }
        /// <summary>
        /// The reply must start with an optional minus, an integer part with no leading zeros, one
        /// separator character and exactly two digits. Line breaks are stripped and the number is
        /// read with the invariant culture: "-12.34\r\n" gives -12.34.
        /// </summary>
        public double GetPower(List<byte> data)
        {
            var xml = Encoding.UTF8.GetString(data.ToArray());
            var isMatch = @"^-?(0|[1-9][\d]*).[\d]{2}([\r\n])*";
            try
            {
                var match = Regex.Match(xml, isMatch);
                if (match.Success)
                {
                    return Convert.ToDouble(match.Value.Replace("\r", "").Replace("\n", ""), System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            catch { }
            throw new AnalysisException("返回值异常：" + xml);
        }
        [Analysis(nameof(GetWavelength))]
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Timeout(2000)]
        public List<byte> GetWavelength()
        {
            return Encoding.UTF8.GetBytes("get wavelength\n").ToList();
        }
        /// <summary>
        /// Unlike the other parsers, this one has no try block. The last line must start with a
        /// nonzero digit followed by digits, dots, "n" or "m", then end in line breaks, and the
        /// first digit run is returned: "1550nm\r\n" gives "1550".
        /// </summary>
        public string GetWavelength(List<byte> data)
        {
            var xml = Encoding.UTF8.GetString(data.ToArray());
            var isMatch = @"[1-9][0-9.nm]+[\r\n]+$";
            var match = Regex.Match(xml, isMatch);
            if (match.Success)
            {
                var innerMatch = @"[1-9][0-9]+";
                return Regex.Match(match.Value, innerMatch).Value;
            }
            throw new AnalysisException("返回值异常：" + xml);
        }
        /// <summary>
        /// This and the members below satisfy the implemented interfaces but throw
        /// NotSupportedException for this device; power is read only through the wavelength
        /// overload above.
        /// </summary>
        public List<byte> GetPower()
        {
            throw new NotSupportedException();
        }

        public List<byte> GetVolt()
        {
            throw new NotSupportedException();
        }

        public List<byte> SetLevel(int level)
        {
            throw new NotSupportedException();
        }

        public List<byte> SetLinearPoint(int point_1or2, double power)
        {
            throw new NotSupportedException();
        }

        public List<byte> WipeRatio()
        {
            throw new NotSupportedException();
        }

        public List<byte> WipeEEPROM()
        {
            throw new NotSupportedException();
        }

        public List<byte> WipeHistory()
        {
            throw new NotSupportedException();
        }

        public List<byte> SetAutoPowerOff(bool isAutoOff)
        {
            throw new NotSupportedException();
        }

        public double GetVolt(List<byte> data)
        {
            throw new NotSupportedException();
        }
    }
}
