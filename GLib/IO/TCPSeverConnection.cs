/*
 * Single-client TCP server Connection. Connect binds and listens on the configured endpoint, then
 * accepts one client on a pool task. Only after that accept does it start the receive task and the
 * one-second check timer and raise ConnectEvent(true). The client socket, its cancellation source
 * and the timer are shared between that task, the timer thread and the caller's DisConnect.
 * Destruct releases the listening socket and is the only place the timer handler is removed.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace GLib.IO
{
    public class TCPSeverConnection : Connection
    {
        public TCPSeverConnection(ConnectParam connectParam) : base(connectParam) { }

        public override bool Connect()
        {
            try
            {
                // Binding happens only once, so Connect can be called again after DisConnect on
                // the same listening socket. The backlog of 1 queues a single pending client.
                if (!listenSocket.IsBound)
                {
                    listenSocket.Bind(point);
                    listenSocket.Listen(1);
                }

                // Connect returns true as soon as listening is set up, before any client connects.
                // Callers learn of the accepted client only through ConnectEvent(true).
                _ = Task.Run(() =>
                {
                    socket = listenSocket.Accept();
                    cts = new CancellationTokenSource();
                    _ = Task.Run(() => TCPDataReceived(cts.Token), cts.Token);
                    CheckConnectTimer.AutoReset = true;
                    CheckConnectTimer.Start();
                    ConnectEvent?.Invoke(this, new ConnectEventArgs(true));
                });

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
            // Errors here are swallowed, including the case where socket is still null because no
            // client was accepted. ConnectEvent(false) is raised in every case.
            try
            {
                cts?.Cancel();
                socket.Shutdown(SocketShutdown.Both);
                socket.Close();
            }
            catch
            {
            }

            ConnectEvent?.Invoke(this, new ConnectEventArgs(false));
        }

        public override void Init(ConnectParam connectParam)
        {
            if (connectParam is TCPConnectParam tcpConnectParam)
            {
                listenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IPAddress iPAddress = IPAddress.Parse(connectParam.GetParam<string>("IPAdress"));
                point = new IPEndPoint(iPAddress, connectParam.GetParam<int>("Port"));

                CheckConnectTimer = new System.Timers.Timer(1000);
                CheckConnectTimer.Elapsed += CheckConnect;
            }
            else
            {
                throw new ArgumentException("ConnectParam is not a TCPConnectParam");
            }
        }

        /// <summary>
        /// Unhooks the timer handler and closes the listening socket; after this the link is no
        /// longer watched and the port is free.
        /// </summary>
        public void Destruct()
        {
            CheckConnectTimer.Elapsed -= CheckConnect;
            listenSocket.Close();
        }

        public override void Write(List<byte> data)
        {
            if (data == null || data.Count == 0)
            {
                return;
            }
            socket.Send(data.ToArray());
        }

        private Socket listenSocket;
        private Socket socket;
        private bool _isDoing;
        private readonly object checkLock = new object();
        private IPEndPoint point;
        private CancellationTokenSource cts;

        private void CheckConnect(object sender, ElapsedEventArgs e)
        {
            // Timer ticks run on pool threads and can overlap. The flag, checked again under the
            // lock, lets only one check run at a time, and any other tick returns at once.
            if (_isDoing)
            {
                return;
            }

            lock (checkLock)
            {
                if (_isDoing)
                {
                    return;
                }
                _isDoing = true;

                try
                {
                    // Readable with no pending data means the peer closed; data not yet read is no
                    // lost link.
                    if (socket.Poll(1000, SelectMode.SelectRead) && socket.Available == 0)
                    {
                        CheckConnectTimer.Enabled = false;
                        CheckConnectTimer.AutoReset = false;
                        CheckConnectTimer.Stop();
                        ConnectEvent?.Invoke(this, new ConnectEventArgs(false));
                    }
                }
                catch
                {
                    // Any exception, for example from a socket already closed by DisConnect, is
                    // also treated as a lost link.
                    CheckConnectTimer.Enabled = false;
                    CheckConnectTimer.AutoReset = false;
                    CheckConnectTimer.Stop();
                    ConnectEvent?.Invoke(this, new ConnectEventArgs(false));
                }

                _isDoing = false;
            }
        }

        private void TCPDataReceived(object obj)
        {
            _ = (CancellationToken)obj;
            try
            {
                StringBuilder builder = new StringBuilder();
                // One decoder for the link keeps a multi-byte UTF-8 character split across two
                // reads whole.
                Decoder decoder = Encoding.UTF8.GetDecoder();
                while (true)
                {
                    byte[] buff = new byte[1024];
                    int n = socket.Receive(buff);
                    if (n == 0)
                    {
                        break;
                    }
                    char[] chars = new char[n];
                    _ = builder.Append(chars, 0, decoder.GetChars(buff, 0, n, chars, 0));
                    // All carriage returns and nulls are removed and leading newlines and spaces
                    // are trimmed before framing, so a message ends at a bare newline. For
                    // example, \r\nOK\r\nNE becomes OK\nNE, which sends OK\n and keeps NE.
                    _ = builder.Replace("\r", "").Replace("\0", "");
                    while (builder.Length > 0 && (builder[0] == '\n' || builder[0] == ' '))
                    {
                        _ = builder.Remove(0, 1);
                    }
                    string s = builder.ToString();

                    // As in the client, several complete lines in one buffer go out together in a
                    // single event.
                    int end = s.LastIndexOf("\n");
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
