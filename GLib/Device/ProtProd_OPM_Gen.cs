/*
 * Builds command frames for optical power meters and parses their replies, in two forms.
 * ProtProd_OPM_Gen sends newline-terminated text commands and reads text replies with regular
 * expressions; ProtProd_OPM_GenHex overrides them with 13-byte binary frames starting 0xAA. Each
 * command method carries attributes naming its reply parser, its protocol mode and a timeout in
 * milliseconds, which a reflection scan such as InitProtocols turns into protocols. Each class
 * hands out one lazily created shared instance, so state such as IdentifyMethod set by one caller
 * is seen by all. Parsers return a value or throw AnalysisException with the reply text or hex
 * dump.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using GLib.IO;

namespace GLib.Device
{
  public class ProtProd_OPM_Gen : ProtProd_AbOPM,IProtProd_OPM_Gen
  {
    /// <summary>
    /// The hex subclass declares its own field that hides this one, so the two classes keep
    /// separate instances.
    /// </summary>
    internal static ProtProd_OPM_Gen instance;

    internal ProtProd_OPM_Gen() { }

    public static ProtProd_OPM_Gen GetInstance()
    {
      return instance ?? (instance = new ProtProd_OPM_Gen());
    }

    /// <summary>
    /// Per-thread flag that stops Identify from re-entering IdentifyMethod when that method calls
    /// back into Identify on the same thread.
    /// </summary>
    [ThreadStatic]
    private static bool identifying;

    public override bool Identify(List<byte> data)
    {
      try
      {
        // A custom IdentifyMethod that returns true takes priority; if it returns false, the text
        // pattern below is tried next. A check that comes back into this parser (the device's own
        // does, through the Identify protocol) gets the text pattern alone.
        if (IdentifyMethod != null && !identifying)
        {
          identifying = true;
          try
          {
            if (IdentifyMethod(data))
              return true;
          }
          finally
          {
            // Cleared in finally, so a throwing IdentifyMethod does not leave this thread stuck in
            // text-pattern-only mode.
            identifying = false;
          }
        }

        string ret = Encoding.UTF8.GetString(data.ToArray());
        // Expects a product-name line and then an SN line, e.g. "Product Name: OPM\r\nSN:
        // 123\r\n"; the SN value must be followed by a space or line break.
        string pattern = @"^(P|p)roduct Name( )*:( )*[\S \r\n]+SN( )*:( )*[\S]+[ \r\n]+";
        if (Regex.Match(ret, pattern).Success)
          return true;
      }
      catch { }
      // Reached on no match and, because the catch swallows everything, also when IdentifyMethod
      // or decoding throws; Identify never returns false.
      throw new AnalysisException("Identify Error: " + Encoding.UTF8.GetString(data.ToArray()));
    }



    [Analysis("GetWavelength")]
    [ProtocolMode(Protocol.ProtocolMode.Ask)]
    [Timeout(2000)]
    public override List<byte> SetWavelength(string wavelength, Func<string, bool> verify)
    {
      // With wavelength "1550" the frame is "set wavelength[1550nm]\n"; a rejected value throws
      // before any bytes are built, and the reply is checked by GetWavelength(List<byte>).
      if (verify(wavelength))
        return Encoding.UTF8.GetBytes("set wavelength[" + wavelength + "nm]\n").ToList();
      else
        throw new ArgumentException("wavelength");
    }


    [Analysis("GetWavelength")]
    [ProtocolMode(Protocol.ProtocolMode.Ask)]
    [Timeout(20000)]
    public virtual List<byte> GetWavelength()
    {
      return Encoding.UTF8.GetBytes("get wavelength\n").ToList();
    }

    public virtual string GetWavelength(List<byte> data)
    {
      string ret = Encoding.UTF8.GetString(data.ToArray());
      // Takes the leading number just before "nm" and a line break: "1550nm\r\n" yields "1550",
      // while a leading zero or any prefix text fails.
      string pattern = @"^[1-9][\d]+(?=nm[\r\n]+)";
      Match match = Regex.Match(ret, pattern);
      if (match.Success)
        return match.Value;
      else
        throw new AnalysisException("返回值异常：" + ret);
    }

    [FuncDisable]
    [Analysis("GetPower")]
    [ProtocolMode(Protocol.ProtocolMode.Ask)]
    [Timeout(2000)]
    public virtual List<byte> GetPower(string param, Func<string, bool> verify)
    {
      // Both parameters are ignored and the plain get-power frame is returned; FuncDisable keeps
      // this overload out of any scan that filters on that attribute, as InitProtocols does.
      return GetPower();
    }

    [Analysis("GetPower")]
    [ProtocolMode(Protocol.ProtocolMode.Ask)]
    [Timeout(2000)]
    public virtual List<byte> GetPower()
    {
      return Encoding.UTF8.GetBytes("get power\n").ToList();
    }

    public virtual double GetPower(List<byte> data)
    {
      string ret = Encoding.UTF8.GetString(data.ToArray());
      // Accepts a signed number with two decimals, optionally followed by dBm, then a line break:
      // "-12.34dBm\r\n" parses as -12.34, with invariant culture so the dot is read the same under
      // any locale.
      string pattern = @"^-?(0|[1-9][\d]*).[\d]{2}(?=(dBm)?[\r\n]+)";
      Match match = Regex.Match(ret, pattern);
      if (match.Success)
        return double.Parse(match.Value, System.Globalization.CultureInfo.InvariantCulture);
      else
        throw new AnalysisException("返回值异常：" + ret);
    }

    [Analysis("GetVolt")]
    [ProtocolMode(Protocol.ProtocolMode.Ask)]
    [Timeout(2000)]
    public virtual List<byte> GetVolt()
    {
      // The reply is handled by whichever method named GetVolt the reflection lookup finds with a
      // List<byte> parameter.
      return Encoding.UTF8.GetBytes("get vol\n").ToList();
    }



  }

  /// <summary>
  /// Binary variant: every command frame is 13 bytes, with byte 0 0xAA and byte 1 the group (0x01
  /// for the power query, 0x02 for wavelength, 0x03 for set-mode, calibration and wipe). Each reply
  /// parser requires more than 12 bytes plus matching header bytes.
  /// </summary>
  internal class ProtProd_OPM_GenHex : ProtProd_OPM_Gen
  {
    /// <summary>
    /// Hides the base field, so this class keeps its own singleton instead of sharing
    /// ProtProd_OPM_Gen's.
    /// </summary>
    internal static new ProtProd_OPM_GenHex instance;

    internal ProtProd_OPM_GenHex() { }

    public new static ProtProd_OPM_GenHex GetInstance()
    {
      return instance ?? (instance = new ProtProd_OPM_GenHex());
    }

    [Analysis("SetWavelength")]
    [ProtocolMode(Protocol.ProtocolMode.Ask)]
    [Timeout(2000)]
    public override List<byte> Identify(Func<List<byte>, bool> identify)
    {
      // Stores the check on the shared instance. Without one, any reply accepted by
      // SetWavelength(List<byte>) counts as identification, so identifying sends a set-wavelength
      // frame with index 0.
      IdentifyMethod = identify ?? new Func<List<byte>, bool>(SetWavelength);
      return new List<byte>
      {
        0xAA, 0x02, 0x01, 0x01, //0xAA 0x2 0x1 0x1
        0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00
      };
    }

    [Obsolete]
    public List<byte> SetWavelength(string wavelength, Func<string, bool> verify) { return base.SetWavelength(wavelength, verify); }

    [Analysis("SetWavelength")]
    [ProtocolMode(Protocol.ProtocolMode.Ask)]
    [Timeout(2000)]
    public List<byte> SetWavelength(string wavelength, Func<string, int?> verify)
    {
      // verify maps the wavelength to the device's index byte, which is placed at byte 4; null
      // means unsupported and throws before a frame is built.
      int? param = verify(wavelength);
      if (param != null)
        return new List<byte>
        {
          0xAA, 0x02, 0x01, 0x01, //0xAA 0x2 0x1 0x1
          (byte)param.Value, 0x00, 0x00, 0x00, 0x00,
          0x00, 0x00, 0x00, 0x00
        };
      else
        throw new ArgumentException("wavelength");
    }

    public bool SetWavelength(List<byte> data)
    {
      // Only the length and the 0xAA 0x02 header are checked; the remaining bytes are not read.
      if (data.Count > 12 && data[0] == 0xAA && data[1] == 0x02)
        return true;
      else
        throw new AnalysisException(string.Format("返回值异常：{0}", BitConverter.ToString(data.ToArray())));
    }

    [Analysis("GetPower")]
    [ProtocolMode(Protocol.ProtocolMode.Ask)]
    [Timeout(2000)]
    public override List<byte> GetPower()
    {
      return new List<byte>
      {
        0xAA,0x01, //0xAA 0x1 0x0 0x0
        0x00,0x00,
        0x00, 0x00, 0x00, 0x00, 
        0x00, 0x00,
        0x00, 0x00, 0x00
      };
    }

    public override double GetPower(List<byte> data)
    {
      if (data.Count > 12 && data[0] == 0xAA && data[1] == 0x01)
      {
        // Bytes 5 to 8 are read as a float in host byte order; the result is 10·log10 of it
        // rounded to two places, so 0.001 gives -30. Zero gives negative infinity and a negative
        // value gives NaN, with no exception.
        float watts = BitConverter.ToSingle(
            new byte[] { data[5], data[6], data[7], data[8] }, 0);
        return Math.Round(10 * Math.Log10(watts), 2);
      }
      else
        throw new AnalysisException(string.Format("返回值异常：{0}", BitConverter.ToString(data.ToArray())));
    }

    [Analysis("CalSave")]
    [ProtocolMode(Protocol.ProtocolMode.Ask)]
    [Timeout(2000)]
    public override List<byte> CalSave()
    {
      // Subcommand 0x04 sits in byte 2, and CalSave(List<byte>) requires it echoed back.
      return new List<byte>
      {
        0xAA,0x03, //0xAA 0x3 0x4 0x0
        0x04, 0x00,
        0x00, 0x00, 0x00, 0x00, 
        0x00, 0x00,
        0x00, 0x00, 0x00
      };
    }

    public bool CalSave(List<byte> data)
    {
      if (data.Count > 12 && data[0] == 0xAA && data[1] == 0x03 && data[2] == 0x04)
        return true;
      else
        throw new AnalysisException(string.Format("返回值异常：{0}", BitConverter.ToString(data.ToArray())));
    }

    [Analysis("SetRatio")]
    [ProtocolMode(Protocol.ProtocolMode.Ask)]
    [Timeout(2000)]
    public override List<byte> SetRatio(double param)
    {
      // The dB argument becomes a linear factor, 10^(param/10) as a float, stored in bytes 5 to 8:
      // param 3 gives about 1.995, and param 0 gives 1.
      byte[] watts = BitConverter.GetBytes((float)Math.Pow(10, param / 10));
      return new List<byte>
      {
        0xAA, 0x03, //0xAA 0x3 0x3 0x0
        0x03, 0x00, 0x00,
        watts[0], watts[1], watts[2], watts[3], //Ratio                          
        0x00, 0x00,
        0x00, 0x00
      };
    }

    public bool SetRatio(List<byte> data)
    {
      if (data.Count > 12 && data[0] == 0xAA && data[1] == 0x03 && data[2] == 0x03)
        return true;
      else
        throw new AnalysisException(string.Format("返回值异常：{0}", BitConverter.ToString(data.ToArray())));
    }

    [Analysis("SetLinearPoint")]
    [ProtocolMode(Protocol.ProtocolMode.Ask)]
    [Timeout(2000)]
    public override List<byte> SetLinearPoint(int point_1or2, double power)
    {
      byte param;
      // Point 1 puts 0x00 in byte 3 and point 2 puts 0x80; any other number throws before the
      // frame is built.
      switch (point_1or2)
      {
        case 1:
          param = 0x00;
          break;
        case 2:
          param = 0x80;
          break;
        default:
          throw new ArgumentOutOfRangeException("线性点超出范围：" + point_1or2);
      }
      // Same dB-to-linear conversion as SetRatio: power -10 becomes 0.1.
      byte[] watts = BitConverter.GetBytes((float)Math.Pow(10, power / 10));
      return new List<byte>
      {
        0xAA, 0x03, //0xAA 0x3 0x2 
        0x02, param,  //00 设置线性点1 80 设置线性点2；
        0x00,
        watts[0], watts[1], watts[2], watts[3], //线性点值 watts
        0x00, 0x00,
        0x00, 0x00
      };
    }

    public bool SetLinearPoint(List<byte> data)
    {
      if (data.Count > 12 && data[0] == 0xAA && data[1] == 0x03 && data[2] == 0x02)
        return true;
      else
        throw new AnalysisException(string.Format("返回值异常：{0}", BitConverter.ToString(data.ToArray())));
    }

    [Obsolete]
    public new List<byte> EnterSetMode() { return base.EnterSetMode(); }

    [Analysis("AnalysisSetMode")]
    [ProtocolMode(Protocol.ProtocolMode.Ask)]
    [Timeout(2000)]
    public List<byte> EnterSetMode(int level)
    {
      // The level goes into byte 4 after the enter flag 0x01 in byte 3; AnalysisSetMode reads it
      // back from the same position.
      return new List<byte>
      {
        0xAA, 0x03, //0xAA 0x3 0x1 0x1
        0x01, 0x01, (byte)level,
        0x00, 0x00, 0x00, 
        0x00, 0x00,
        0x00, 0x00, 0x00
      };
    }

    [Analysis("AnalysisSetMode")]
    [ProtocolMode(Protocol.ProtocolMode.Ask)]
    [Timeout(2000)]
    public List<byte> ExitSetMode()
    {
      // The 0x00 in byte 3 is the exit flag, which AnalysisSetMode accepts alongside 0x01.
      return new List<byte>
      {
        0xAA, 0x03,  //0xAA 0x3 0x1 0x0
        0x01, 0x00,
        0x00, 0x00, 0x00, 0x00, 
        0x00, 0x00,
        0x00, 0x00, 0x00
      };
    }

    /// <summary>
    /// Returns the level byte at index 4 of the reply, for a set-mode reply with byte 3 equal to
    /// 0x01 (enter) or 0x00 (exit).
    /// </summary>
    public int AnalysisSetMode(List<byte> data)
    {
      if (data.Count > 12 && data[0] == 0xAA && data[1] == 0x03 && data[2] == 0x01 && (data[3] == 0x01 || data[3] == 0x00))
        return data[4];
      else
        throw new AnalysisException(string.Format("返回值异常：{0}", BitConverter.ToString(data.ToArray())));
    }

    [Analysis("WipeEEPROM")]
    [ProtocolMode(Protocol.ProtocolMode.Ask)]
    [Timeout(2000)]
    public override List<byte> WipeRatio()
    {
      // Clearing the ratio sends the same wipe frame as WipeEEPROM.
      return WipeEEPROM();
    }

    [Analysis("WipeEEPROM")]
    [ProtocolMode(Protocol.ProtocolMode.Ask)]
    [Timeout(2000)]
    public override List<byte> WipeEEPROM()
    {
      return new List<byte>
      {
        0xAA, 0x03, //0xAA 0x3 0x5 0x0
        0x05, 0x00,
        0x00, 0x00, 0x00, 0x00, 
        0x00, 0x00,
        0x00, 0x00, 0x00
      };
    }

    public bool WipeEEPROM(List<byte> data)
    {
      // Unlike the other 0x03-group parsers, this one does not check byte 2, so any 0x03-group
      // reply of 13 or more bytes is accepted.
      if (data.Count > 12 && data[0] == 0xAA && data[1] == 0x03)
        return true;
      else
        throw new AnalysisException(string.Format("返回值异常：{0}", BitConverter.ToString(data.ToArray())));
    }

    /// <summary>
    /// These hiding wrappers forward unchanged to the base members and are marked Obsolete.
    /// </summary>
    [Obsolete]
    public new List<byte> WipeHistory() { return base.WipeHistory(); }

    [Obsolete]
    public new List<byte> GetProductName() { return base.GetProductName(); }
    [Obsolete]
    public new List<byte> GetSN() { return base.GetSN(); }
    [Obsolete]
    public new List<byte> GetVolt() { return base.GetVolt(); }
    [Obsolete]
    public new List<byte> GetWavelength() { return base.GetWavelength(); }
    [Obsolete]
    public new List<byte> SetAutoPowerOff(bool isAutoOff) { return base.SetAutoPowerOff(isAutoOff); }
    [Obsolete]
    public new List<byte> SetLevel(int level) { return base.SetLevel(level); }
    [Obsolete]
    public new List<byte> SetTime() { return base.SetTime(); }
    [Obsolete]
    public new List<byte> SetSN(string param) { return base.SetSN(param); }
    [Obsolete]
    public new List<byte> SetProductName(string param) { return base.SetProductName(param); }
  }
}
