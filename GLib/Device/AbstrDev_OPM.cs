/*
 * Base for optical power meters: adds one power read by wavelength text and channel to AbstrDev's
 * protocol machinery.
 */
using GLib.IO;
using System;

namespace GLib.Device
{
    public abstract class AbstrDev_OPM : AbstrDev, IDev_OPM
    {
        protected AbstrDev_OPM() : base()
        {
            
        }

        protected AbstrDev_OPM(Connection connection) : base(connection)
        {
            
        }

        public abstract Nullable<double> GetPower(string wavelength, int channel = 0);
    }
}
