/*
 * TCP settings (IPv4 address, port and channel) whose setters keep the old value on bad input.
 * They convert to and from the IPAdress/Port/Channel text through ConnectParam.
 */
namespace GLib.IO
{
    using System.ComponentModel;
    using System.Text.RegularExpressions;

    [TypeConverter(typeof(ConnectParamConverter<TCPConnectParam>))]
    public class TCPConnectParam : ConnectParam
    {
        public TCPConnectParam(string iPAdress, string port, string channel = "0")
        {
            // As in the serial form, clearing the field first means a rejected address leaves it
            // empty, not 1.1.1.1.
            ipAdress = string.Empty;
            IPAdress = iPAdress;
            // Port text that cannot be parsed gives 0. A parsed value outside 0 to 65535, such as
            // 70000, is dropped by the setter, and port stays at its default of 0.
            if (!int.TryParse(port, out int p))
            {
                Port = 0;
            }
            else
            {
                Port = p;
            }

            if (!int.TryParse(channel, out int c))
            {
                Channel = 0;
            }
            else
            {
                Channel = c;
            }
        }

        public TCPConnectParam(string iPAdress, int port, int channel = 0)
        {
            ipAdress = string.Empty;
            IPAdress = iPAdress;
            Port = port;
            Channel = channel;
        }

        private string ipAdress = "1.1.1.1";
        protected string IPAdress
        {
            get => ipAdress;
            private set
            {
                string regex = @"^((2(5[0-5]|[0-4]\d))|[0-1]?\d{1,2})(\.((2(5[0-5]|[0-4]\d))|[0-1]?\d{1,2})){3}$";
                //detect iP
                if (value != null && Regex.IsMatch(value, regex))
                {
                    ipAdress = value;
                }
            }
        }

        private int port;
        protected int Port
        {
            get => port;
            private set
            {
                if (value >= 0 && value <= 65535)
                {
                    port = value;
                }
            }
        }

        public override string ToStringEx()
        {
            return $"IPAdress:{IPAdress}; Port:{Port}; Channel:{Channel}; ";
        }

        public override string ToStringSimple()
        {
            return $"{IPAdress}:{Port}:{Channel}";
        }

        public static TCPConnectParam Parse(string source)
        {
            return PraseConnectParam<TCPConnectParam>(source);
        }

        /// <summary>
        /// Called by ConnectParamConverter; false when the text is not this type's.
        /// </summary>
        public static bool TryParse(string source, out TCPConnectParam result)
        {
            result = PraseConnectParam(source, out _) as TCPConnectParam;
            return result != null;
        }

        public static TCPConnectParam NewConnectParam => new TCPConnectParam("1.1.1.1", 2500, 0);
    }
}
