/*
 * Base for devices with an attenuation value, a wavelength and a setter taking both, built on
 * AbstrDev's protocol machinery.
 */
using GLib.IO;
using System;

namespace GLib.Device
{
    public abstract class AbstrDev_ATT : AbstrDev, IDev_ATT
    {
        protected AbstrDev_ATT() : base()
        {

        }

        protected AbstrDev_ATT(Connection connection) : base(connection)
        {

        }

        public abstract Nullable<double> GetAttValue();

        public abstract Nullable<int> GetWavelength();

        public abstract bool SetAttDevice(int wavelength, double param);
    }
}
