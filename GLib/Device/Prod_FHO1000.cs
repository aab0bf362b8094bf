/*
 * Drives an optical power meter over a serial connection by turning the methods of
 * ProtProd_FHO1000 into named commands through reflection, then invoking those commands by name.
 * InitProtocols builds the command list, giving each command an optional result parser and
 * timeout. SetRatio and GetPower call InvokeProtocol with those command names. Instead of
 * throwing, they report exceptions through CommExceptionEvent and return false or null. Wavelength
 * strings are checked against the protocol singleton's OPMWavelengthArr before they are sent.
 */
using System.Collections.Generic;
using GLib.IO;
using System;
using System.Reflection;
using System.Linq;
using System.Threading.Tasks;

namespace GLib.Device
{
    public class Prod_FHO1000 : AbstrDev,IDev_OPM
    {
        public Prod_FHO1000(SerialConnection connection) : base(connection)
        {
                
        }

        /// <summary>
        /// In this class, the event is raised only from the catch blocks of SetRatio and GetPower,
        /// so each raise carries the exception that ended that call.
        /// </summary>
        public override event EventHandler<CommExceptionEventArgs> CommExceptionEvent;

        /// <summary>
        /// Accepts the wavelengths of the protocol class's OPMWavelengthArr.
        /// </summary>
        private readonly Func<string, bool> verifyWavelength = wavelength =>
            int.TryParse(wavelength, out int value) && ProtProd_FHO1000.GetInstance().OPMWavelengthArr.Contains(value);

        protected override void InitProtocols()
        {
            Protocols = new List<Protocol>();
            // Only public methods that return List<byte> and carry a ProtocolModeAttribute become
            // commands. The parser is found by the AnalysisAttribute name with a single List<byte>
            // parameter and is attached only for Ask mode. When there is no TimeoutAttribute, the
            // timeout is TimeSpan.Zero.
            var Collection = from mi in typeof(ProtProd_FHO1000).GetMethods()
                             let mode = mi.GetCustomAttribute(typeof(ProtocolModeAttribute))
                             where mi.ReturnType == typeof(List<byte>) && mode != null
                             let analysis = mi.GetCustomAttribute(typeof(AnalysisAttribute))
                             let timeout = mi.GetCustomAttribute(typeof(TimeoutAttribute))

                             let analysisMethodInfo = analysis == null ? null : typeof(ProtProd_FHO1000).GetMethod(
                                                                (analysis as AnalysisAttribute).AnalysisName,
                                                                 new Type[] { typeof(List<byte>) }
                                                                 )
                             let timeoutspan = (timeout as TimeoutAttribute)?.TimeoutSpan ?? 0
                             select new Protocol(
                                                 mi.Name,
                                                 (mode as ProtocolModeAttribute).ProtocolMode,
                                                 pms => mi.Invoke(ProtProd_FHO1000.GetInstance(), pms) as List<byte>,
                                                 (analysisMethodInfo != null && (mode as ProtocolModeAttribute).ProtocolMode == Protocol.ProtocolMode.Ask) ? d =>
                                                 {
                                                     // Any exception the parser throws is swapped for an
                                                     // AnalysisException with an empty message and no
                                                     // inner exception.
                                                     try{ return analysisMethodInfo?.Invoke(ProtProd_FHO1000.GetInstance(), new object[] { d }); }
                                                     catch { throw new AnalysisException(""); }
                                                 } : (AnalysisDelegate)null,
                                                 timeout != null ? TimeSpan.FromMilliseconds(timeoutspan) : TimeSpan.Zero
                                                 );

            // The query runs only here, at ToList, and its result replaces the empty list assigned
            // above.
            Protocols = Collection.ToList();
        }

        public bool SetRatio(string wavelength, double power)
        {
            try
            {
                InvokeProtocol("EnterSetMode", null);
                // Waits one second after entering calibration before sending the wavelength;
                // SetWavelength and SetRatio are meant to run only between EnterSetMode and
                // ExitSetMode.
                Task.Delay(1000).Wait();
                InvokeProtocol("SetWavelength", wavelength, verifyWavelength);
                InvokeProtocol("SetRatio", power);
                InvokeProtocol("ExitSetMode", null);
                return true;

            }
            catch(Exception e)
            {
                // A failure at any step still leaves calibration mode; the caller only sees false
                // and the event.
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(e));
                // Exiting is attempted again inside its own empty catch, so a second failure is
                // neither thrown nor reported.
                try { InvokeProtocol("ExitSetMode", null); } catch { }

                return false;
            }
        }

        public double? GetPower(string wavelength, int channel = 0)
        {
            try
            {
                // verifyWavelength first parses the string: "1310" passes only if 1310 is in
                // OPMWavelengthArr, while "abc" fails the int parse.
                double? temp = InvokeProtocol("GetPower", wavelength, verifyWavelength);
                return temp;
            }
            catch (Exception e)
            {
                CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(e));

                // A null result stands for any exception thrown during the call.
                return null;
            }
        }
    }
}
