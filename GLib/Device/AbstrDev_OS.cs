/*
 * Base for devices with a selectable channel: adds channel get and set to AbstrDev's protocol
 * machinery.
 */
using GLib.IO;
using System;

namespace GLib.Device
{
    public abstract class AbstrDev_OS : AbstrDev, IDev_OS
    {
        protected AbstrDev_OS() : base()
        {

        }

        protected AbstrDev_OS(Connection connection) : base(connection)
        {

        }

        public abstract Nullable<int> GetChannel();

        public abstract bool SetChannel(int channel);
    }
}
