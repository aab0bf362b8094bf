/*
 * Method-only attribute that stores one GLib.Device.Protocol.ProtocolMode value, given at
 * construction and changeable later.
 */
using System;

namespace GLib.IO
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ProtocolModeAttribute : Attribute
    {
        public ProtocolModeAttribute(GLib.Device.Protocol.ProtocolMode protocolMode)
        {
            ProtocolMode = protocolMode;
        }

        public GLib.Device.Protocol.ProtocolMode ProtocolMode { get; set; }
    }
}
