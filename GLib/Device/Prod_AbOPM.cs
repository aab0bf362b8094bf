/*
 * Abstract base for an optical power meter device built on AbstrDev. It adds no logic of its own:
 * its two constructors pass an optional Connection to the base, and reading power, linear and
 * ratio calibration and wiping are left to subclasses.
 */
using GLib.IO;

namespace GLib.Device
{
    public abstract class Prod_AbOPM : AbstrDev, IProd_OPM
    {
        public abstract double? GetPower(string wavelength);

        public abstract double? GetPower(string wavelength, int channel = 0);

        public Prod_AbOPM()
        {
        }

        public Prod_AbOPM(Connection connection)
            : base(connection)
        {
        }
        public abstract bool SetLinear(string wavelength, int level, double power, bool isLevelFirstPoint = false, bool isTotalFinalPoint = false);
        public abstract bool SetRatio(string wavelength, double actuallyPower);
        public abstract bool WipeRatio();
        public abstract bool WipeEEPROM();
    }
}
