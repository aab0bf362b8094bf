/*
 * Builds a device's text commands as UTF-8 bytes and parses its text replies. Each command method
 * ends its command with a newline and carries a Timeout of 2000, Ask mode and the name of a method
 * that takes the reply bytes. Most of them name CheckOk, and the rest name their own overload that
 * takes a List<byte>. Each parsing method decodes the reply as UTF-8, tests it with a regular
 * expression and throws AnalysisException when it does not fit. Derived classes must supply
 * Identify(List<byte>) and SetWavelength.
 */
using GLib.IO;

using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace GLib.Device
{
    /// <summary>
    /// 产品抽象类
    /// </summary>
    public abstract class ProtProd_AbOPM : IProtProd_OPM
    {
        #region 公共方法
        /// <summary>
        /// Holds the predicate for an identify reply, and stays null until Identify(Func) has been
        /// called.
        /// </summary>
        public Func<List<byte>, bool> IdentifyMethod { get; set; }

        [Timeout(2000)]
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Analysis(nameof(Identify))]
        public virtual List<byte> Identify(Func<List<byte>, bool> identify)
        {
            // A null argument falls back to the derived class's Identify(List<byte>), so
            // IdentifyMethod is set to a non-null delegate whenever this method runs.
            IdentifyMethod = identify ?? Identify;
            return Encoding.UTF8.GetBytes("*idn\n").ToList();
        }

        /// <summary>
        /// Each derived class decides whether a reply to *idn comes from its own device.
        /// </summary>
        public abstract bool Identify(List<byte> data);

        [Timeout(2000)]
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Analysis(nameof(CheckOk))]
        public abstract List<byte> SetWavelength(string param, Func<string, bool> verify);

        [Timeout(2000)]
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Analysis(nameof(CheckOk))]
        public virtual List<byte> SetSN(string param)
        {
            // Only null is rejected, and any other string, including an empty one, is inserted as
            // it is; for example "AB12" gives "set idn[S:AB12]\n".
            if (param == null)
                throw new ArgumentOutOfRangeException("SN格式不正确");
            return Encoding.UTF8.GetBytes("set idn[S:" + param + "]\n").ToList();
        }

        [Timeout(2000)]
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Analysis(nameof(GetSN))]
        public virtual List<byte> GetSN()
        {
            // Sends the same *idn query as Identify and GetProductName, so the overload that takes
            // the reply picks out its field.
            return Encoding.UTF8.GetBytes("*idn\n").ToList();
        }

        public virtual string GetSN(List<byte> data)
        {
            var str = Encoding.UTF8.GetString(data.ToArray());

            // A Product Name line must come before the SN field and BT Name and BT MAC lines must
            // follow it; the match is the run of non-space characters after "SN:". For example
            // "Product Name: X\r\nSN: 12345\r\nBT Name: Y\r\nBT MAC: Z\r\n" gives "12345".
            string pattern = @"(?<=(P|p)roduct Name( )*:( )*[\S \r\n]+SN( )*:( )*)[\S]+(?=[ \r\n]+BT Name( )*:( )*[\S \r\n]+BT MAC( )*:( )*[\S \r\n]+)";

            Match match = Regex.Match(str, pattern);

            if (match.Success)
            {
                return match.Value;
            }
            else
            {
                throw new AnalysisException("返回值异常：" + str);
            }
        }

        [Timeout(2000)]
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Analysis(nameof(CheckOk))]
        public virtual List<byte> SetProductName(string param)
        {
            if (param == null)
                throw new ArgumentOutOfRangeException("产品名格式不正确");
            return Encoding.UTF8.GetBytes("set idn[P:" + param + "]\n").ToList();
        }


        [Timeout(2000)]
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Analysis(nameof(CheckOk))]
        public virtual List<byte> SetBTName(string param)
        {
            if (param == null)
                throw new ArgumentOutOfRangeException("蓝牙名格式不正确");
            return Encoding.UTF8.GetBytes("set idn[B:" + param + "]\n").ToList();
        }

        [Timeout(2000)]
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Analysis(nameof(GetProductName))]
        public virtual List<byte> GetProductName()
        {
            return Encoding.UTF8.GetBytes("*idn\n").ToList();
        }

        public virtual string GetProductName(List<byte> data)
        {
            var str = Encoding.UTF8.GetString(data.ToArray());

            // Takes the rest of the Product Name line, spaces included, and needs SN, BT Name and
            // BT MAC lines after it; for example "Product Name:OPM 1\r\nSN:9\r\nBT Name:B\r\nBT
            // MAC:M\r\n" gives "OPM 1".
            var pattern = @"(?<=(P|p)roduct Name( )*:( )*)[\S ]+(?=[\r\n]+SN( )*:( )*[\S \r\n]+BT Name( )*:( )*[\S \r\n]+BT MAC( )*:( )*[\S \r\n]+)";

            var match = Regex.Match(str, pattern);

            if (match.Success)
            {
                return match.Value;
            }
            else
            {
                throw new AnalysisException("返回值异常：" + str);
            }
        }

        [Timeout(2000)]
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Analysis(nameof(GetSoftVer))]
        public List<byte> GetSoftVer()
        {
            // Queries with *ver instead of *idn, and the reply goes to the overload below.
            return Encoding.UTF8.GetBytes("*ver\n").ToList();
        }

        /// <summary>
        /// The returned dictionary always holds the single key SoftVer.
        /// </summary>
        public Dictionary<string, object> GetSoftVer(List<byte> data)
        {
            var str = Encoding.UTF8.GetString(data.ToArray());
            // Takes the rest of the SoftVer line and needs a HardVer line with at least one more
            // character after it; for example "SoftVer:V1.2\r\nHardVer:V3\r\n" gives "V1.2".
            var pattern = @"(?<=SoftVer:( )*)[\S ]+(?=[\r\n]+HardVer:( )*[\S \r\n]+)";
            var match = Regex.Match(str, pattern);

            if (match.Success)
            {
                return new Dictionary<string, object>()
                {
                    {"SoftVer", match.Value }
                };
            }
            else
            {
                throw new AnalysisException("返回值异常：" + str);
            }
        }

        [Timeout(2000)]
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Analysis(nameof(CheckOk))]
        public virtual List<byte> SetTime()
        {
            // DateTime.Now is read once, so all fields are of one moment. Example for 5 March 2024
            // 14:07: "set time[24-03-05-14-07]".
            var now = DateTime.Now;
            return Encoding.UTF8.GetBytes($"set time[{now:yy}" +
                $"-{now:MM}-{now:dd}-{now:HH}-{now:mm}]\n").ToList();
        }

        [Timeout(2000)]
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Analysis(nameof(CheckOk))]
        public virtual List<byte> SetAutoPowerOff(bool isAutoOff)
        {
            // True sends "sys off[1]\n" and false sends "sys off[0]\n".
            var param = isAutoOff ? "1" : "0";
            return Encoding.UTF8.GetBytes("sys off[" + param + "]\n").ToList();
        }

        [Timeout(2000)]
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Analysis(nameof(CheckOk))]
        public virtual List<byte> CalSave()
        {
            return Encoding.UTF8.GetBytes("cal save\n").ToList();
        }

        [Timeout(2000)]
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Analysis(nameof(CheckOk))]
        public virtual List<byte> EnterSetMode()
        {
            // Pairs with ExitSetMode's "cal stop", and CalSave sends "cal save" as a separate
            // command.
            return Encoding.UTF8.GetBytes("cal start\n").ToList();
        }

        [Timeout(2000)]
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Analysis(nameof(CheckOk))]
        public virtual List<byte> ExitSetMode()
        {
            return Encoding.UTF8.GetBytes("cal stop\n").ToList();
        }

        [Timeout(2000)]
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Analysis(nameof(SetLevel))]
        public virtual List<byte> SetLevel(int level)
        {
            // Levels 0 to 10 are sent; any other throws.
            if (level < 0 || level > 10)
                throw new ArgumentOutOfRangeException("档位参数超出范围：" + level);

            return Encoding.UTF8.GetBytes($"cal level[{level}]\n").ToList();
        }

        /// <summary>
        /// Accepts a reply of exactly one digit followed only by line breaks, such as "5\r\n", and
        /// does not compare that digit with the level that was sent.
        /// </summary>
        public virtual bool SetLevel(List<byte> data)
        {
            var str = Encoding.UTF8.GetString(data.ToArray());
            var pattern = @"^\d[\r\n]+$";
            if (Regex.IsMatch(str, pattern))
            {
                return true;
            }
            else
            {
                throw new AnalysisException("返回值异常：" + str);
            }
        }

        [Timeout(2000)]
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Analysis(nameof(CheckOk))]
        public virtual List<byte> SetLinearPoint(int point_1or2, double power)
        {
            // Only points 1 and 2 reach the command.
            if (point_1or2 < 1 || point_1or2 > 2)
                throw new ArgumentOutOfRangeException("线性点超出范围：" + point_1or2);

            // Both bounds are inclusive, so -100 and 100 pass.
            if (power < -100 || power > 100)
                throw new ArgumentOutOfRangeException("档位参数超出范围：" + power);

            // Power is rounded to two decimals and written with a dot, e.g. "-12.35".
            var cmd = FormattableString.Invariant($"cal point[{point_1or2}] power[{Math.Round(power, 2)}]\n");

            return Encoding.UTF8.GetBytes(cmd).ToList();
        }

        [Timeout(2000)]
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Analysis(nameof(CheckOk))]
        public virtual List<byte> SetRatio(double param)
        {
            // Both bounds are exclusive, so -100 and 50 throw. The value is rounded to one decimal
            // and formatted with the invariant culture, so 3.14159 gives "set power[3.1]\n" and
            // 3.0 gives "set power[3]\n".
            if (param > -100 && param < 50)
                return Encoding.UTF8.GetBytes(FormattableString.Invariant($"set power[{Math.Round(param, 1)}]\n")).ToList();
            else
                throw new ArgumentOutOfRangeException("超出范围：" + param);
        }

        public virtual bool CheckOk(List<byte> data)
        {
            var str = Encoding.UTF8.GetString(data.ToArray());
            // Anchored at both ends, so only "ok" followed by one or more CR or LF characters
            // passes; "OK\r\n", a bare "ok" or any extra text throws.
            var pattern = @"^ok[\r\n]+$";
            if (Regex.IsMatch(str, pattern))
            {
                return true;
            }
            else
            {
                throw new AnalysisException("返回值异常：" + str);
            }
        }

        /// <summary>
        /// No command method in this class names this parser, so callers hand it a voltage reply
        /// themselves.
        /// </summary>
        public virtual double GetVolt(List<byte> data)
        {
            var str = Encoding.UTF8.GetString(data.ToArray());
            // Needs exactly three decimals before a V or v and a line break, e.g. "3.725V\r\n"
            // gives 3.725. The unescaped dot matches any character; the value is read with a dot
            // for decimals.
            var pattern = @"^(0|[1-9][\d]*).[\d]{3}(?=[vV][\r\n]+)";
            var match = Regex.Match(str, pattern);

            if (match.Success)
            {
                return double.Parse(match.Value, System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                throw new AnalysisException("返回值异常：" + str);
            }
        }

        [Timeout(2000)]
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Analysis(nameof(CheckOk))]
        public virtual List<byte> WipeRatio()
        {
            return Encoding.UTF8.GetBytes("set coeff reset\n").ToList();
        }

        [Timeout(2000)]
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Analysis(nameof(CheckOk))]
        public virtual List<byte> WipeEEPROM()
        {
            return Encoding.UTF8.GetBytes("set linear reset\n").ToList();
        }

        [Timeout(2000)]
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Analysis(nameof(CheckOk))]
        public virtual List<byte> WipeHistory()
        {
            return Encoding.UTF8.GetBytes("set history reset\n").ToList();
        }

        [Timeout(2000)]
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Analysis(nameof(GetHistoryCount))]
        public virtual List<byte> GetHistoryCount()
        {
            return Encoding.UTF8.GetBytes("get history\n").ToList();
        }

        public virtual int GetHistoryCount(List<byte> data)
        {
            var str = Encoding.UTF8.GetString(data.ToArray());
            // Reads the leading whole number before a line break, with no leading zeros except a
            // lone 0: "42\r\n" gives 42 and "042\r\n" throws. A number above int.MaxValue matches
            // the pattern, but int.Parse then throws OverflowException.
            var pattern = @"^(0|[1-9][\d]*)(?=[\r\n]+)";
            var match = Regex.Match(str, pattern);


            if (match.Success)
            {
                return int.Parse(match.Value);
            }
            else
            {
                throw new AnalysisException("返回值异常：" + str);
            }
        }

        [Timeout(2000)]
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Analysis(nameof(GetHistory))]
        public virtual List<byte> GetHistory(int param)
        {
            // Accepts 1 to 999, so 0 and 1000 throw; for example 5 gives "get history[5]\n".
            if (param > 0 && param < 1000)
                return Encoding.UTF8.GetBytes($"get history[{param}]\n").ToList();
            else
                throw new ArgumentOutOfRangeException("超出范围：" + param);
        }

        public virtual IEnumerable<string> GetHistory(List<byte> data)
        {
            var str = Encoding.UTF8.GetString(data.ToArray());

            // The reply must contain a run of five lines somewhere: three or four digits starting
            // 1 to 9 followed by nm, two non-space tokens, one digit from 0 to 2, and a number.
            var pattern = @"[1-9][\d]{2,3}nm[\r\n]+[\S]+[\r\n]+[\S]+[\r\n]+[012][\r\n]+[\d]+[\r\n]+";

            var match = Regex.Match(str, pattern);

            if (match.Success)
            {
                var reg = @"[\S]+(?=[\r\n]+)";
                // Returns the last non-space token of every line in the whole reply, not only the
                // lines of the matched record. Select is lazy, so the matching runs each time the
                // result is enumerated.
                return Regex.Matches(str, reg).Cast<Match>().Select(m => m.Value);
            }
            else
            {
                throw new AnalysisException("返回值异常：" + str);
            }
        }
        #endregion
    }

    /// <summary>
    /// 动态对象(弃用)
    /// </summary>
    [Obsolete]
    public sealed class DynObj : DynamicObject
    {
        /// <summary>
        /// Holds the dictionary the caller passed in, so changes made through this object show up
        /// in it, and its keys decide which members exist.
        /// </summary>
        private readonly Dictionary<string, object> _properties;

        public DynObj(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        public override IEnumerable<string> GetDynamicMemberNames()
        {
            return _properties.Keys;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            // Returning false for an unknown name makes a dynamic read of that name fail at run
            // time instead of giving null.
            if (_properties.ContainsKey(binder.Name))
            {
                result = _properties[binder.Name];
                return true;
            }


            result = null;
            return false;
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            // Only keys that already exist can be set, so assigning a new name fails and the
            // member set stays the one given to the constructor.
            if (_properties.ContainsKey(binder.Name))
            {
                _properties[binder.Name] = value;
                return true;
            }

            return false;
        }
    }
}
