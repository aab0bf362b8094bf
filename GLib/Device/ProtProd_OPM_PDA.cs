/*
 * Text-command protocol for a meter, built on ProtProd_OPM_Gen. Requests are UTF-8 lines ending in
 * a newline, and a caller-supplied verify function must accept the wavelength before a command is
 * built. A reply is identified by a caller-set check or by a product-name and SN pattern. Most of
 * the generic commands here carry FuncDisable and only delegate to the base.
 */
using GLib.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using static GLib.Device.Protocol;

namespace GLib.Device
{
    public class ProtProd_OPM_PDA : ProtProd_OPM_Gen
    {
        internal static ProtProd_OPM_PDA instance = null;

        internal ProtProd_OPM_PDA()
        {
        }

        public static ProtProd_OPM_PDA GetInstance()
        {
            return instance ?? new ProtProd_OPM_PDA();
        }

        /// <summary>
        /// IdentifyMethod is tried first; if it is null or returns false, the regex is tried as
        /// well. Any exception inside, including one from IdentifyMethod, is swallowed, so every
        /// failure ends in an AnalysisException carrying the reply text.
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

                string str = Encoding.UTF8.GetString(data.ToArray());
                // The reply must begin with "Product Name" (upper- or lower-case P), a colon and
                // any text, then "SN" with a colon, a non-space value and a space or line break.
                string pattern =
                    @"^(P|p)roduct Name( )*:( )*[\S \r\n]+SN( )*:( )*[\S]+[ \r\n]+";
                if (Regex.Match(str, pattern).Success)
                {

                    return true;
                }
            }
            catch
            {
            }

            throw new AnalysisException($"Identify Error: {Encoding.UTF8.GetString(data.ToArray())}");
        }

        [ProtocolMode(ProtocolMode.Ask)]
        [Analysis("CheckOk")]
        [Timeout(2000)]
        public override List<byte> SetWavelength(string wavelength, Func<string, bool> verify)
        {
            // A rejected wavelength throws before any bytes are built; an accepted "1310" becomes
            // "set wavelength[1310]\n".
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
            // This method is not an override. It builds "get power[1310]\n" for an accepted
            // "1310", and the reply goes to the parser named GetPower.
            if (verify(wavelength))
            {
                return Encoding.UTF8.GetBytes(@"get power[" + wavelength + @"]" + "\n").ToList();
            }
            else
            {
                throw new ArgumentException("wavelength");
            }
        }

        /// <summary>
        /// The methods below carry FuncDisable and only call the base implementation.
        /// </summary>
        [FuncDisable]
        public override List<byte> GetHistory(int param)
        {
            return base.GetHistory(param);
        }


        [FuncDisable]
        public override List<byte> GetHistoryCount()
        {
            return base.GetHistoryCount();
        }



        [FuncDisable]
        public override List<byte> GetPower()
        {
            return base.GetPower();
        }

        [FuncDisable]
        public override List<byte> GetProductName()
        {
            return base.GetProductName();
        }

        [FuncDisable]
        public override List<byte> GetSN()
        {
            return base.GetSN();
        }

        [FuncDisable]
        public override List<byte> GetVolt()
        {
            return base.GetVolt();
        }

        [FuncDisable]
        public override List<byte> GetWavelength()
        {
            return base.GetWavelength();
        }


        [FuncDisable]
        public override List<byte> SetAutoPowerOff(bool isAutoOff)
        {
            return base.SetAutoPowerOff(isAutoOff);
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
        public override List<byte> WipeHistory()
        {
            return base.WipeHistory();
        }



    }
}
