/*
 * Creates device objects by building a type name in GLib.Device and invoking its constructor by
 * reflection. For an abstract T, the name is a prefix chosen from the interfaces T implements plus
 * the upper-cased model name. For a concrete T, it is T's own name and modelName is not used. The
 * two overloads differ only in the constructor argument: a port name string or a Connection.
 */
using System;
using System.Linq;
using GLib.Device;
using GLib.IO;

namespace GLib.Util
{
    public static class DeviceHelper
    {
        [Obsolete]
        public static T GetInstance<T>(string modelName, string serialPortName) where T : AbstrDev
        {
            string deviceName;
            Type devType = typeof(T);
            if (devType.IsAbstract)
            {
                Type[] devInterfaces = devType.GetInterfaces();
                // Interfaces are tested in this order and the first match wins. For example, an
                // abstract T implementing IDev_OPM with modelName "ab12" resolves to
                // GLib.Device.DevOPM_AB12.
                if (devInterfaces.Contains(typeof(IProd_OPM)))
                {
                    deviceName = "Prod_OPM_" + modelName.ToUpper();
                }
                else if (devInterfaces.Contains(typeof(IDev_ATT)))
                {
                    deviceName = "DevATT_" + modelName.ToUpper();
                }
                else if (devInterfaces.Contains(typeof(IDev_OPM)))
                {
                    deviceName = "DevOPM_" + modelName.ToUpper();
                }
                else if (devInterfaces.Contains(typeof(IDev_OS)))
                {
                    deviceName = "DevOS_" + modelName.ToUpper();
                }
                else
                {
                    throw new MissingMemberException("T");
                }
            }
            else
            {
                deviceName = devType.Name;
            }

            // Type.GetType with a namespace-qualified name and no assembly searches only the
            // calling assembly and mscorlib, so the device type must be in this library. A missing
            // type is reported as an out-of-range modelName.
            Type type = Type.GetType("GLib.Device." + deviceName);
            if (type == null)
            {
                throw new ArgumentOutOfRangeException(nameof(modelName));
            }

            return type.GetConstructor(new[] { typeof(string) })
                    .Invoke(new object[] { serialPortName }) as T;
        }

        public static T GetInstance<T>(string modelName, Connection connection) where T : AbstrDev
        {
            string deviceName;
            Type devType = typeof(T);
            if (devType.IsAbstract)
            {
                Type[] devInterfaces = devType.GetInterfaces();
                if (devInterfaces.Contains(typeof(IProd_OPM)))
                {
                    deviceName = "Prod_OPM_" + modelName.ToUpper();
                }
                else if (devInterfaces.Contains(typeof(IDev_ATT)))
                {
                    deviceName = "DevATT_" + modelName.ToUpper();
                }
                else if (devInterfaces.Contains(typeof(IDev_OPM)))
                {
                    deviceName = "DevOPM_" + modelName.ToUpper();
                }
                else if (devInterfaces.Contains(typeof(IDev_OS)))
                {
                    deviceName = "DevOS_" + modelName.ToUpper();
                }
                else
                {
                    throw new MissingMemberException("T");
                }
            }
            else
            {
                deviceName = devType.Name;
            }

            Type type = Type.GetType("GLib.Device." + deviceName);
            if (type == null)
            {
                throw new ArgumentOutOfRangeException(nameof(modelName));
            }

            // The type needs a public constructor taking one Connection. If it does not derive
            // from T, the as cast returns null.
            return type.GetConstructor(new[] { typeof(Connection) })
                    .Invoke(new object[] { connection }) as T;
        }
    }
}
