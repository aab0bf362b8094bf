/*
 * Builds 8-byte request frames that start with 170 and a command byte, and parses the 8-byte
 * replies. Every builder is paired with a same-named parser taking List<byte> that returns a value
 * or throws AnalysisException. Identify stores an optional caller check in the shared singleton,
 * and the Identify reply parser uses it instead of the built-in test. CheckOSParam holds the valid
 * channel range for both the SetChannel frame builder and its callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GLib.IO;
namespace GLib.Device
{
    /// <summary>
    /// Frame builders and reply parsers for the WG3023 optical switch, which uses 8-byte frames
    /// starting with 170.
    /// </summary>
    public class ProtDev_OS_WG3023 : IProtDev
    {
        #region 构造析构
        static ProtDev_OS_WG3023 instance = null;
    
        private ProtDev_OS_WG3023()
        {

        }

        public static ProtDev_OS_WG3023 GetInstance()
        {
            return instance ?? (instance = new ProtDev_OS_WG3023());
        }
        #endregion

        #region 通讯协议
        public System.Func<List<byte>, bool> IdentifyMethod { get; set; }

        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Timeout(1000)]
        [Analysis("Identify")]
        public List<byte> Identify(System.Func<List<byte>, bool> identify)
        {
            IdentifyMethod = identify;

            // Command byte 0x03 asks the device for its model.
            return new List<byte> { 170, 0x03, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        }

        public bool Identify(List<byte> data)
        {
            try
            {
                // Without a custom check, the reply must be 8 bytes with command 0x03, and bytes 2
                // to 7 must read as ASCII "WG3023".
                if (IdentifyMethod != null)
                {
                    if (IdentifyMethod(data))
                        return true;
                }
                else if (data.Count == 8 && data[0] == 170 && data[1] == 0x03 && Encoding.ASCII.GetString(data.ToArray(), 2, 6)=="WG3023")
                    return true;
            }
            catch
            {

            }

            throw new AnalysisException("Identify Error: " + BitConverter.ToString(data.ToArray()));

        }

        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Timeout(1000)]
        [Analysis("SetChannel")]
        public List<byte> SetChannel(int channel)
        {
            // Valid channels are 0 to 8, so Convert.ToByte never overflows here.
            if (CheckOSParam(channel))
                return new List<byte> { 170, 0x02, 0x01, Convert.ToByte(channel), 0x00, 0x00, 0x00, 0x00 };

            // A channel such as 9 or -1 throws here, before any frame is built.
            throw new ArgumentOutOfRangeException("channel", "通道号超出范围");
        }

        public bool SetChannel(List<byte> data)
        {
            // Only the length and command byte are checked, not the channel echoed back.
            if (data.Count == 8 && data[0] == 170 && data[1] == 0x02)
                return true;

            throw new AnalysisException(string.Format("返回值异常：{0}", BitConverter.ToString(data.ToArray())));
        }
  
        [ProtocolMode(Protocol.ProtocolMode.Ask)]
        [Timeout(1000)]
        [Analysis("GetChannel")]
        public List<byte> GetChannel()
        {
            // Asks for the current channel; the reply is read by GetChannel(List<byte>).
            return new List<byte> { 170, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        }

        public int GetChannel(List<byte> data)
        {
            // The current channel is reported in byte 2 of the reply.
            if (data.Count == 8 && data[0] == 170 && data[1] == 0x01)
                return Convert.ToInt32(data[2]);

            throw new AnalysisException(string.Format("返回值异常：{0}", BitConverter.ToString(data.ToArray())));
        }

        /// <summary>
        /// Allows nine channels, 0 to 8 inclusive.
        /// </summary>
        public bool CheckOSParam(int channel)
        {
            return channel >= 0 && channel <= 8;
        }
        #endregion
    }
}
