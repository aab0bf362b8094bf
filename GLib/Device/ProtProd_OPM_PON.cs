/*
 * Text-command protocol for a PON power meter. Each request method turns its arguments into a
 * UTF-8 command line ending in a newline and is tagged with ask mode, timeout and the name of a
 * reply parser. The paired parsers use regular expressions to pull numbers or names from the reply
 * text. Wavelengths must pass a caller-supplied verify function, threshold ids 1–10 are sent
 * zero-based, and decimals are written and read with invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using GLib.IO;
using static GLib.Device.Protocol;

namespace GLib.Device
{
    public class ProtProd_OPM_PON : ProtProd_AbOPM, IProtProd_OPM_PON
    {
        internal static ProtProd_OPM_PON instance = null;

        internal ProtProd_OPM_PON()
        {
        }

        public static ProtProd_OPM_PON GetInstance()
        {
            return instance ?? new ProtProd_OPM_PON();
        }

        /// <summary>
        /// Unlike the PDA variant, the regex is tried only when IdentifyMethod is null; if a method
        /// is set and returns false, the reply is rejected. Exceptions inside are swallowed and end
        /// in an AnalysisException.
        /// </summary>
        public override bool Identify(List<byte> data)
        {
            try
            {

                if (this.IdentifyMethod != null)
                {
                    if (this.IdentifyMethod(data))
                    {
                        return true;
                    }
                }
                else
                {
                    string str = Encoding.UTF8.GetString(data.ToArray());
                    // The reply must contain Product Name, SN, BT Name and BT MAC fields in that
                    // order, starting at the beginning of the text.
                    string pattern =
                        @"^[P|p]roduct Name( )*:( )*[\S \r\n]+SN( )*:( )*[\S]+[ \r\n]+BT Name( )*:( )*[\S \r\n]+BT MAC( )*:( )*[\S ]+[\r\n]+";
                    if (Regex.Match(str, pattern).Success)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            throw new AnalysisException("Identify Error: " + Encoding.UTF8.GetString(data.ToArray()));
        }

        [ProtocolMode(ProtocolMode.Ask)]
        [Analysis("CheckOk")]
        [Timeout(2000)]
        public override List<byte> SetWavelength(string wavelength, Func<string, bool> verify)
        {
            if (verify(wavelength))
            {
                return Encoding.UTF8.GetBytes(@"set wavelength[" + wavelength + @"]" + "\n").ToList();
            }
            else
            {
                throw new ArgumentException("wavelength");
            }
        }

        [ProtocolMode(ProtocolMode.Ask)]
        [Analysis("GetPower")]
        [Timeout(2000)]
        public List<byte> GetPower(string wavelength, Func<string, bool> verify)
        {
            if (verify(wavelength))
            {
                return Encoding.UTF8.GetBytes(@"get power[" + wavelength + @"]" + "\n").ToList();
            }
            else
            {
                throw new ArgumentException("wavelength");
            }
        }

        public double GetPower(List<byte> data)
        {
            string str = Encoding.UTF8.GetString(data.ToArray());
            // The pattern takes a number with two decimals at the start of the reply that is
            // followed directly by "dBm" and a line break; for example, "-12.34dBm\r\n" gives
            // -12.34.
            string pattern = @"^-?(0|[1-9][\d]*).[\d]{2}(?=dBm[\r\n]+)";
            Match ma = Regex.Match(str, pattern);
            if (ma.Success)
            {
                return double.Parse(ma.Value, System.Globalization.CultureInfo.InvariantCulture);
            }

            throw new AnalysisException("返回值异常：" + str);
        }


        [ProtocolMode(ProtocolMode.Ask)]
        [Analysis("GetVolt")]
        [Timeout(2000)]
        public List<byte> GetVolt(string wavelength, Func<string, bool> verify)
        {
            if (verify(wavelength))
            {
                // For an accepted "1310", this builds "get vol[1310]\n".
                return Encoding.UTF8.GetBytes(@"get vol[" + wavelength + @"]" + "\n").ToList();
            }
            else
            {
                throw new ArgumentException("wavelength");
            }
        }

        [ProtocolMode(ProtocolMode.Ask)]
        [Analysis("CheckOk")]
        [Timeout(2000)]
        public virtual List<byte> SetIso(string isolation)
        {
            // Null throws ArgumentNullException. Only "1490_1550" and "1550_1490" are accepted,
            // exactly as written, and "1490_1550" becomes "cal iso[1490_1550]\n".
            if (isolation == null)
            {
                throw new ArgumentNullException("隔离度格式不能为空");
            }
            else if (new string[]
                {
                    "1490_1550",
                    "1550_1490"
                    }.Contains(isolation))
            {
                return Encoding.UTF8.GetBytes(@"cal iso[" + isolation + @"]" + "\n").ToList();
            }
            else
            {
                throw new ArgumentOutOfRangeException("隔离度匹配异常：" + isolation);
            }
        }



        [ProtocolMode(ProtocolMode.Ask)]
        [Analysis("GetThreshold")]
        [Timeout(2000)]
        public List<byte> GetThreshold(int thdId, string wavelength, Func<string, bool> verify)
        {
            // The id is checked first, then the wavelength; for example, thdId 1 and "1310" build
            // "get threshold[0] 1310\n".
            if (thdId <= 10 && thdId >= 1)
            {
                if (verify(wavelength))
                {
                    return Encoding.UTF8.GetBytes($"get threshold[{thdId - 1}] {wavelength}\n").ToList();
                }
                else
                {
                    throw new ArgumentException("wavelength");
                }
            }
            else
            {
                throw new ArgumentException("thdId");
            }
        }

        public List<float> GetThreshold(List<byte> data)
        {
            string str = Encoding.UTF8.GetString(data.ToArray());
            // The reply must start with three comma-separated decimals, each with one or two
            // decimal places, followed by a line break; for example, "-10.00,-20.5,-30.25\n" gives
            // three floats. The matched text keeps the line break, which float.Parse accepts as
            // trailing white space.
            string pattern =
                @"^(\-)?\d+(\.\d{1,2}),(\-)?\d+(\.\d{1,2}),(\-)?\d+(\.\d{1,2})(?:[\r\n])";
            Match ma = Regex.Match(str, pattern);
            if (ma.Success)
            {
                // The values are read with a dot for decimals, whatever the machine's culture.
                return ma.Value.Split(',').Select(x => float.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToList();
            }

            throw new AnalysisException("返回值异常：" + str);
        }

        [ProtocolMode(ProtocolMode.Ask)]
        [Analysis("GetThresholdName")]
        [Timeout(2000)]
        public List<byte> GetThresholdName(int thdId)
        {
            if (thdId <= 10 && thdId >= 1)
            {
                // For example, thdId 3 builds "get threshold[2] name\n".
                return Encoding.UTF8.GetBytes($"get threshold[{thdId - 1}] name\n").ToList();
            }
            else
            {
                throw new ArgumentException("thdId");
            }
        }


        public string GetThresholdName(List<byte> data)
        {
            string str = Encoding.UTF8.GetString(data.ToArray());
            // The name runs up to its line break, which is not part of it.
            string pattern = @"[\S]+(?=[\r\n])";
            // The pattern is not anchored, so it takes the first run of non-space characters
            // followed by a line break; a name containing spaces therefore yields only its last
            // word.
            Match ma = Regex.Match(str, pattern);
            if (ma.Success)
            {
                return ma.Value;
            }

            throw new AnalysisException("返回值异常：" + str);
        }

        [ProtocolMode(ProtocolMode.Ask)]
        [Analysis("CheckOk")]
        [Timeout(2000)]
        public List<byte> SetThresholdName(int thdId, string name)
        {
            if (thdId <= 10 && thdId >= 1)
            {
                // The name is inserted as given; for example, thdId 3 and "GradeA" build "set
                // threshold[2] name[GradeA]\n".
                return Encoding.UTF8.GetBytes($"set threshold[{thdId - 1}] name[{name}]\n").ToList();
            }
            else
            {
                throw new ArgumentException("thdId");
            }
        }


        [ProtocolMode(ProtocolMode.Ask)]
        [Analysis("CheckOk")]
        [Timeout(2000)]
        public List<byte> SetThreshold(int thdId, string wavelength, Func<string, bool> verify, float pass, float warning, float fail)
        {
            // thdId 1–10 becomes index 0–9, then verify checks the wavelength; for example, 1,
            // "1310", -10, -20 and -30 build "set threshold[0] 1310[-10.00,-20.00,-30.00]\n".
            if (thdId <= 10 && thdId >= 1)
            {
                if (verify(wavelength))
                {
                    // Values are sent with two decimals and a dot in the order pass, warning, fail.
                    return Encoding.UTF8.GetBytes(FormattableString.Invariant($"set threshold[{thdId - 1}] {wavelength}[{pass:f2},{warning:f2},{fail:f2}]\n")).ToList();
                }
                else
                {
                    throw new ArgumentException("wavelength");
                }
            }
            else
            {
                throw new ArgumentException("thdId");
            }
        }

    }
}
