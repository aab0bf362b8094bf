/*
 * Drives a WG3019 attenuator by reusing the WG3020 device class and replacing only how protocols
 * are built and how wavelengths are snapped. InitProtocols uses reflection on the public methods
 * of ProtDev_ATT_WG3019 and turns each one into a Protocol. Each Protocol builds its command, and
 * may also parse the reply, through that type's shared singleton. GetAttWavelength snaps a
 * requested wavelength to the same singleton's table.
 */
using GLib.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace GLib.Device
{
    /// <summary>
    /// The command table and the wavelength table are swapped for the WG3019 ones; all other
    /// behaviour is inherited from DevATT_WG3020.
    /// </summary>
    public class DevATT_WG3019 : DevATT_WG3020
    {
        public DevATT_WG3019(string portName) : base(portName)
        {

        }

        public DevATT_WG3019(SerialConnection connection) : base(connection)
        {

        }


        /// <summary>
        /// Only Ask-mode methods whose AnalysisAttribute names a method taking one List&lt;byte&gt;
        /// get a reply parser. A method without a TimeoutAttribute gets TimeSpan.Zero.
        /// </summary>
        protected override void InitProtocols()
        {
            Protocols = new List<Protocol>();
            // Commands are read from ProtDev_ATT_WG3019, so WG3020 commands are not in this list
            // unless that type exposes them.
            var myProtocols = from m in typeof(ProtDev_ATT_WG3019).GetMethods()
                              let mode = m.GetCustomAttribute(typeof(ProtocolModeAttribute)) as ProtocolModeAttribute
                              where m.ReturnType == typeof(List<byte>) && mode != null
                              let analysis = m.GetCustomAttribute(typeof(AnalysisAttribute)) as AnalysisAttribute
                              let to = m.GetCustomAttribute(typeof(TimeoutAttribute)) as TimeoutAttribute
                              let ana = analysis != null ? typeof(ProtDev_ATT_WG3019).GetMethod(analysis.AnalysisName, new Type[] { typeof(List<byte>) }) : null
                              let timeout = to != null ? to.TimeoutSpan : 0
                              select new Protocol(m.Name, mode.ProtocolMode, (pms) => m.Invoke(ProtDev_ATT_WG3019.GetInstance(), pms) as List<byte>,
                                   ana != null && mode.ProtocolMode == Protocol.ProtocolMode.Ask ?
                                    new AnalysisDelegate((data) =>
                                    {
                                        try
                                        {
                                            // The parser's result comes back boxed as object. An
                                            // exception inside the parser arrives wrapped by
                                            // reflection and is caught below.
                                            return ana?.Invoke(ProtDev_ATT_WG3019.GetInstance(), new object[] { data });
                                        }
                                        catch
                                        {
                                            // Parsing failures are rethrown as AnalysisException
                                            // with an empty message.
                                            throw new AnalysisException("");
                                        }
                                    }) : null,
                                   to != null ? TimeSpan.FromMilliseconds(timeout) : TimeSpan.Zero);
            // ToList runs the reflection query once here, so later uses of Protocols do not repeat
            // it.
            Protocols = myProtocols.ToList();


        }

        protected override int GetAttWavelength(int wavelength)
        {
            // Picks the table entry closest to the request. If the table held 1310 and 1550, a
            // request of 1490 gives distances 180 and 60, so 1550 is returned. OrderBy is stable,
            // so on a tie the earlier entry wins. An empty table makes First throw.
            return ProtDev_ATT_WG3019.GetInstance().WavelengthArr.OrderBy(x => Math.Abs(wavelength - x)).First();
        }
    }
}
