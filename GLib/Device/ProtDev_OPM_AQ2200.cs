/*
 * Builds newline-terminated text commands for an optical power meter addressed by slot and
 * channel, and parses its replies. Each Ask builder is paired by AnalysisAttribute with a
 * same-named parser and carries a timeout; Send builders have no parser. A single shared instance
 * holds the custom identify check between the Identify builder and its parser. Numeric replies are
 * signed scientific notation ending in a carriage return and are converted to nanometres or dBm.
 */
using GLib.IO;
using static GLib.Device.Protocol;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Text.RegularExpressions;

namespace GLib.Device
{
    public class ProtDev_OPM_AQ2200 : IProtDev
    {
        private static ProtDev_OPM_AQ2200 instance;
        private ProtDev_OPM_AQ2200() { }
        public static ProtDev_OPM_AQ2200 GetInstance()
        {
            return instance ?? (instance = new ProtDev_OPM_AQ2200());
        }

        /// <summary>
        /// Written by the Identify builder and read by the Identify parser, so it carries state
        /// between those two calls and to later identify runs.
        /// </summary>
        public Func<List<byte>, bool> IdentifyMethod { get; set; }
        [ProtocolMode(ProtocolMode.Ask)]
        [Analysis(nameof(Identify))]
        [Timeout(1000)]
        public List<byte> Identify(Func<List<byte>, bool> identify)
        {
            IdentifyMethod = identify;
            return Encoding.UTF8.GetBytes("*IDN?\n").ToList();
        }

        /// <summary>
        /// The guard is per thread and is reset in the finally block, so a custom check that throws
        /// still leaves later calls on that thread able to use it.
        /// </summary>
        [ThreadStatic]
        private static bool identifying;

        public bool Identify(List<byte> data)
        {
            try
            {
                // When a custom check is set, the built-in regex is not tried, even if the custom
                // check returns false. A check that comes back into this parser (the device's own
                // does, through the Identify protocol) gets the regex alone.
                if (IdentifyMethod != null && !identifying)
                {
                    identifying = true;
                    try
                    {
                        if(IdentifyMethod(data))return true;
                    }
                    finally
                    {
                        identifying = false;
                    }
                }
                else
                {
                    // This branch also handles nested calls. It passes if the manufacturer and
                    // model pattern appears anywhere in the reply.
                    string str = Encoding.UTF8.GetString(data.ToArray());
                    string reg = @"YOKOGAWA,AQ[\S]+";
                    if (Regex.IsMatch(str, reg)) return true;
                }
            }
            catch
            {
            }
            // Reached when a custom check returns false or throws, or when the regex fails to
            // match.
            throw new AnalysisException("Identify Error: " + Encoding.UTF8.GetString(data.ToArray()));
        }
        [ProtocolMode(ProtocolMode.Send)]
        public List<byte> SetContinuousMeasure(int solt, int channel)
        {
            return Encoding.UTF8.GetBytes($":INITIATE{solt}:CHANNEL{channel}:CONTINUOUS 1\n").ToList();
        }

        [ProtocolMode(ProtocolMode.Ask)]
        [Analysis(nameof(CheckContinuousMeasure))]
        [Timeout(1000)]
        public List<byte> CheckContinuousMeasure(int solt, int channel)
        {
            return Encoding.UTF8.GetBytes($":INITIATE{solt}:CHANNEL{channel}:CONTINUOUS?\n").ToList();
        }

        
        public bool CheckContinuousMeasure(List<byte> data)
        {
            string str = Encoding.UTF8.GetString(data.ToArray());
            // The check passes if the reply contains a "1" anywhere, or ends with "ON" followed by
            // a carriage return.
            string reg = @"1|(ON)\r$";
            try
            {
                if (Regex.IsMatch(str, reg))
                {
                    return true;
                }
            }
            catch
            {

            }
            throw new AnalysisException("返回值异常：" + str);
        }
        [ProtocolMode(ProtocolMode.Send)]
        public List<byte> SetWavelength(int solt, int channel, double wavelength)
        {
            // The wavelength is rounded to one decimal and formatted invariantly: 1550.04 sends
            // "1550.0NM".
            return Encoding.UTF8.GetBytes(FormattableString.Invariant($":SENSE{solt}:CHANNEL{channel}:POWER:WAVELENGTH {Math.Round(wavelength,1):f1}NM\n")).ToList();
        }

        [ProtocolMode(ProtocolMode.Ask)]
        [Analysis(nameof(GetWavelength))]
        [Timeout(1000)]
        public List<byte> GetWavelength(int solt, int channel)
        {
            return Encoding.UTF8.GetBytes($":SENSE{solt}:CHANNEL{channel}:POWER:WAVELENGTH?\n").ToList();
        }

        /// <summary>
        /// nm
        /// </summary>
        public double GetWavelength(List<byte> data)
        {
            string str = Encoding.UTF8.GetString(data.ToArray());
            // The reply must contain a sign, a digit, any one character, eight digits, "E", a
            // signed three-digit exponent and a carriage return.
            string reg = @"[+-][\d].[\d]{8}E[+-][\d]{3}\r";
            try
            {
                if (Regex.Match(str, reg).Success)
                {
                    // For "+1.55000000E-006\r", the parts are "+1.55000000" and "-006\r". Int16
                    // parsing allows the trailing carriage return as whitespace, so y is 1e-6, and
                    // x*y*1e9 gives 1550.0 nm.
                    var strArr = str.Split('E');
                    double x = Convert.ToDouble(strArr[0], System.Globalization.CultureInfo.InvariantCulture);
                    double y = Math.Pow(10, Convert.ToInt16(strArr[1]));
                    return Math.Round(x * y * Math.Pow(10, 9),1);
                }
            }
            catch
            {

            }
            throw new AnalysisException("返回值异常：" + str);
        }

        [ProtocolMode(ProtocolMode.Ask)]
        [Timeout(5000)]
        [Analysis(nameof(GetPower))]
        public List<byte> GetPower(int solt, int channel)
        {
            return Encoding.UTF8.GetBytes($":READ{solt}:CHANNEL{channel}:POWER?\n").ToList();
        }

        /// <summary>
        /// dBm
        /// </summary>
        public double GetPower(List<byte> data)
        {
            string str = Encoding.UTF8.GetString(data.ToArray());
            string reg = @"[+-][\d].[\d]{8}E[+-][\d]{3}\r";
            try
            {
                if (Regex.Match(str, reg).Success)
                {
                    var strArr = str.Split('E');
                    double x = Convert.ToDouble(strArr[0], System.Globalization.CultureInfo.InvariantCulture);
                    double y = Math.Pow(10, Convert.ToInt16(strArr[1]));
                    // The value stays in dBm: "-1.23456789E+001\r" gives -12.3456789, which is
                    // rounded to -12.35.
                    return Math.Round(x * y, 2);
                }
            }
            catch
            {

            }
            throw new AnalysisException("返回值异常：" + str);
        }

        public bool CheckOpmParam(int channel, double wavelength)
        {
            // Returns true when the channel is outside 1 to 2 or the wavelength is outside 700 to
            // 1700; for in-range inputs it returns false.
            return channel < 1 || channel > 2 || wavelength < 700 || wavelength > 1700;
        }
    }
}
