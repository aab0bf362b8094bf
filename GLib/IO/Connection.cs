/*
 * Shared base for serial, TCP client and TCP server links. Subclasses open and close the link in
 * Connect and DisConnect, and raise the two handler fields when the link state changes or bytes
 * arrive. Two connections are equal when their parameters produce the same ToStringEx text.
 */
namespace GLib.IO
{
    using System;
    using System.Collections.Generic;
    using System.Timers;

    public abstract class Connection : IConnection, IEquatable<Connection>
    {
        public Connection(ConnectParam connectParam)
        {
            if (connectParam == null)
            {
                throw new ArgumentNullException();
            }

            // Init runs inside the base constructor, before any subclass constructor body and
            // while GetConnectParam is still null, so it must work from its argument alone.
            Init(connectParam);
            GetConnectParam = connectParam;
        }

        public EventHandler<ConnectEventArgs> ConnectEvent;
        public EventHandler<MessageArrivedEventArgs> MessageArrivedEvent;

        public ConnectParam GetConnectParam
        {
            get;
            private set;
        }
        protected Timer CheckConnectTimer;

        public abstract void Init(ConnectParam connectParam);

        public abstract bool Connect();

        public abstract void DisConnect();

        public abstract void Write(List<byte> data);

        public bool Equals(Connection other)
        {
            if (other == null)
            {
                return false;
            }

            return Equals(GetConnectParam, other.GetConnectParam);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Connection);
        }

        /// <summary>
        /// The hash follows Equals: equal parameters give equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            return GetConnectParam?.GetHashCode() ?? 0;
        }
    }
}
