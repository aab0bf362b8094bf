/*
 * Resolves a device type named GLib.Device plus modelName exactly as given, with no prefix or case
 * change. GetInstance builds it from a Connection and casts it to Prod_AbOPM, while GetType
 * returns null when there is no match.
 */
using GLib.Device;
using GLib.IO;
using System;

namespace GLib.Util
{
    public static class DutHelper
    {
        public static Prod_AbOPM GetInstance(string modelName, Connection connection)
        {
            Type type = Type.GetType("GLib.Device." + modelName);
            if (type == null)
            {
                throw new ArgumentOutOfRangeException("modelName");
            }

            return type.GetConstructor(new[] { typeof(Connection) })
                    .Invoke(new object[] { connection }) as Prod_AbOPM;
        }

        public static Type GetType(string modelName)
        {
            return Type.GetType("GLib.Device." + modelName);
        }
    }
}
