/*
 * Wraps a SerialPort as a Connection. Init builds the port and a one-second timer from a
 * SerialConnectParam, and Connect opens the port and starts the timer. Every received chunk of
 * bytes is passed on raw through MessageArrivedEvent. The timer only watches for the port having
 * closed, and reports that once through ConnectEvent.
 */
namespace GLib.IO
{
    using System;
    using System.Collections.Generic;
    using System.IO.Ports;
    using System.Timers;

    public class SerialConnection : Connection
    {
        private SerialPort _serialPort;

        public SerialConnection(ConnectParam connectParam) : base(connectParam)
        {
        }

        public override void Init(ConnectParam connectParam)
        {
            if (connectParam is SerialConnectParam serialConnectParam)
            {
                // PortName and Baudrate are protected on the parameter type, so they are read here
                // by reflection through GetParam.
                _serialPort = new SerialPort
                {
                    PortName = serialConnectParam.GetParam<string>("PortName"),
                    BaudRate = serialConnectParam.GetParam<int>("Baudrate"),
                };

                //Handle Event
                if (CheckConnectTimer != null)
                {
                    // When Init runs again, the handler is removed from the previous timer before
                    // a new timer replaces it.
                    CheckConnectTimer.Elapsed -= CheckConnect;
                }

                CheckConnectTimer = new Timer(1000);
                CheckConnectTimer.Elapsed += CheckConnect;
            }
            else
            {
                throw new ArgumentException("ConnectParam is not a SerialConnectParam");
            }
        }

        public override bool Connect()
        {
            try
            {
                bool firstConnect = false;
                // Connecting an already open port closes and reopens it. The handler is removed
                // first so that re-adding it below does not attach it twice and deliver each chunk
                // twice. firstConnect is true only on this path, so ConnectEvent(true) is raised
                // only when the port was closed before the call.
                if (_serialPort.IsOpen)
                {
                    //Reset Serial Port
                    _serialPort.DataReceived -= SerialDataReceived;
                    CheckConnectTimer.AutoReset = false;
                    CheckConnectTimer.Stop();
                    _serialPort.Close();
                    firstConnect = true;
                }

                _serialPort.DataReceived += SerialDataReceived;
                _serialPort.Open();
                CheckConnectTimer.AutoReset = true;
                CheckConnectTimer.Start();

                if (!firstConnect)
                {
                    ConnectEvent?.Invoke(this, new ConnectEventArgs(true));
                }

                return true;
            }
            catch
            {
                // Any failure, such as a port that cannot be opened, is reported only as a false
                // return.
                return false;
            }
        }

        public override void DisConnect()
        {
            if (!_serialPort.IsOpen)
            {
                return;
            }

            CheckConnectTimer.AutoReset = false;
            CheckConnectTimer.Stop();
            _serialPort.DataReceived -= SerialDataReceived;
            _serialPort.Close();
            ConnectEvent?.Invoke(this, new ConnectEventArgs(false));
        }

        public override void Write(List<byte> data)
        {
            if (data == null || data.Count == 0)
            {
                return;
            }
            _serialPort.Write(data.ToArray(), 0, data.Count);
        }

        private void CheckConnect(object sender, ElapsedEventArgs e)
        {
            if (!_serialPort.IsOpen)
            {
                CheckConnectTimer.AutoReset = false;
                CheckConnectTimer.Stop();
                ConnectEvent?.Invoke(this, new ConnectEventArgs(false));
            }
        }

        private void SerialDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (!_serialPort.IsOpen)
            {
                return;
            }

            // All bytes waiting when the event fires are read at once, with no framing, so a reply
            // split across two events reaches subscribers as two separate arrays.
            int bytesRead = _serialPort.BytesToRead;
            if (bytesRead == 0)
            {
                return;
            }

            byte[] buff = new byte[bytesRead];
            _serialPort.Read(buff, 0, bytesRead);
            MessageArrivedEvent?.Invoke(this, new MessageArrivedEventArgs(buff));
        }
    }
}
