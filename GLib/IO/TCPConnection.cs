/*
 * TCP client Connection. Init builds an IPv4 stream socket and an endpoint from a TCPConnectParam,
 * and Connect connects and then starts a background receive thread and a one-second probe timer.
 * Received bytes are decoded as UTF-8 and handed on in pieces that end at a carriage return. The
 * probe sends an empty packet each tick and reports a failed send once through ConnectEvent.
 * DisConnect stops the probe and closes the socket.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Timers;

namespace GLib.IO
{
    public class TCPConnection : Connection
    {
        private Socket socket;
        private IPEndPoint point;
        private Thread listenSocketThread;

        public TCPConnection(ConnectParam connectParam) : base(connectParam) { }

        public override void Init(ConnectParam connectParam)
        {
            if (connectParam is TCPConnectParam tcpConnectParam)
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // IPAddress.Parse throws on an address that the parameter setter left empty, so
                // such parameters make the constructor fail.
                IPAddress iPAddress = IPAddress.Parse(connectParam.GetParam<string>("IPAdress"));
                point = new IPEndPoint(iPAddress, connectParam.GetParam<int>("Port"));

                // A timer left from an earlier Init is stopped and released first.
                CheckConnectTimer?.Dispose();
                CheckConnectTimer = new System.Timers.Timer(1000);
                CheckConnectTimer.Elapsed += CheckConnect;
            }
            else
            {
                throw new ArgumentException("ConnectParam is not a TCPConnectParam");
            }
        }

        public override bool Connect()
        {
            try
            {
                socket.Connect(point);

                listenSocketThread = new Thread(TCPDataReceived)
                {
                    IsBackground = true
                };
                listenSocketThread.Start();

                CheckConnectTimer.AutoReset = true;
                CheckConnectTimer.Start();
                ConnectEvent?.Invoke(this, new ConnectEventArgs(true));
                return true;
            }
            catch
            {
                return false;
            }
        }

        public override void DisConnect()
        {
            CheckConnectTimer.AutoReset = false;
            CheckConnectTimer.Stop();
            // Closing the socket ends the receive thread.
            socket.Close();
            ConnectEvent?.Invoke(this, new ConnectEventArgs(false));
        }

        public override void Write(List<byte> data)
        {
            if (data == null || data.Count == 0)
            {
                return;
            }
            socket.Send(data.ToArray());
        }

        private void CheckConnect(object sender, ElapsedEventArgs e)
        {
            try
            {
                byte[] checkbyte = new byte[1];
                // A zero-length send carries no data but still throws a SocketException once the
                // socket reports an error, which makes it a cheap liveness test.
                socket.Send(checkbyte, 0, SocketFlags.None);

            }
            catch (SocketException SE)
            {
                // Error code 10035 is ignored, so the timer keeps running and the link is not
                // reported lost.
                if (SE.NativeErrorCode.Equals(10035))
                {
                    return;
                }

                // The link is reported lost once, not on every tick.
                CheckConnectTimer.Stop();
                ConnectEvent?.Invoke(this, new ConnectEventArgs(false));
            }
        }

        private void TCPDataReceived()
        {
            try
            {
                StringBuilder builder = new StringBuilder();
                // One decoder for the link keeps a multi-byte UTF-8 character split across two
                // reads whole.
                Decoder decoder = Encoding.UTF8.GetDecoder();
                while (true)
                {
                    byte[] buff = new byte[1024];
                    // Receive blocks until data arrives. A return of 0 means the peer closed the
                    // connection and ends the loop, and any exception ends it through the empty
                    // catch.
                    int n = socket.Receive(buff);
                    if (n == 0)
                    {
                        break;
                    }
                    // UTF-8 decoding never produces more characters than bytes, so an array of n
                    // characters is always large enough.
                    char[] chars = new char[n];
                    _ = builder.Append(chars, 0, decoder.GetChars(buff, 0, n, chars, 0));
                    string s = builder.ToString();

                    // Everything up to and including the last carriage return is sent as one
                    // message, and the rest is kept. For example, A\rB sends A\r and keeps B, and
                    // A\rB\r sends both lines in a single event.
                    int end = s.LastIndexOf("\r");
                    if (end > -1)
                    {
                        string r = s.Substring(0, end + 1);
                        MessageArrivedEvent?.Invoke(this, new MessageArrivedEventArgs(Encoding.UTF8.GetBytes(r)));
                        _ = builder.Remove(0, end + 1);
                    }
                }
            }
            catch
            {
            }
        }
    }
}
