/*
 * Serial port settings (port name, baud rate and channel) whose setters keep the old value on bad
 * input. They convert to and from the PortName/Baudrate/Channel text through ConnectParam.
 */
namespace GLib.IO
{
    using System.ComponentModel;
    using System.IO.Ports;
    using System.Text.RegularExpressions;

    [TypeConverter(typeof(ConnectParamConverter<SerialConnectParam>))]
    public class SerialConnectParam : ConnectParam
    {
        public SerialConnectParam(string portname, string baudrate, string channel = "0")
        {
            // Clearing portName first means that a name rejected by the setter leaves it empty
            // rather than at COM1. For example, "com3" or "COM0" fails the case-sensitive pattern
            // and gives an empty name.
            portName = string.Empty;
            PortName = portname;
            // Text that cannot be parsed falls back to 9600. Text that parses to zero or a
            // negative number is dropped by the setter, which also leaves 9600.
            if (!int.TryParse(baudrate, out int b))
            {
                Baudrate = 9600;
            }
            else
            {
                Baudrate = b;
            }

            // A channel such as "5" parses but is ignored by the Channel setter, so the channel
            // stays 0.
            if (!int.TryParse(channel, out int c))
            {
                Channel = 0;
            }
            else
            {
                Channel = c;
            }
        }

        public SerialConnectParam(string portname, int baudrate, int channel = 0)
        {
            portName = string.Empty;
            PortName = portname;
            Baudrate = baudrate;
            Channel = channel;
        }

        private string portName = "COM1";
        protected string PortName
        {
            get => portName;
            private set
            {
                string regex = @"^COM[1-9][0-9]*$";
                if (value != null && Regex.IsMatch(value, regex))
                {
                    portName = value;
                }
            }
        }

        private int baudrate = 9600;
        protected int Baudrate
        {
            get => baudrate;
            set
            {
                if (value > 0)
                {
                    baudrate = value;
                }
            }
        }

        public override string ToStringEx()
        {
            return $"PortName:{PortName}; Baudrate:{Baudrate}; Channel:{Channel}; ";
        }

        public override string ToStringSimple()
        {
            return $"{PortName}:{Baudrate}:{Channel}";
        }

        /// <summary>
        /// Parse gives the COM1/9600/0 default when the text does not match, whereas TryParse
        /// returns false instead.
        /// </summary>
        public static SerialConnectParam Parse(string source)
        {
            return PraseConnectParam<SerialConnectParam>(source);
        }

        /// <summary>
        /// Called by ConnectParamConverter; false when the text is not this type's.
        /// </summary>
        public static bool TryParse(string source, out SerialConnectParam result)
        {
            result = PraseConnectParam(source, out _) as SerialConnectParam;
            return result != null;
        }

        public static SerialConnectParam NewConnectParam => new SerialConnectParam("COM1", 9600, 0);
    }
}
