/*
 * Power meter reached over TCP and addressed by a slot number from 1 to 9. Its protocols are built
 * by reflection over the public methods of the ProtDev_OPM_AQ2200 singleton. A method that returns
 * List<byte> and carries ProtocolModeAttribute becomes a Protocol named after it, with
 * AnalysisAttribute naming its parser and TimeoutAttribute giving its timeout. GetPower validates
 * and applies the wavelength, then reads power between two continuous-measure steps. It reports
 * any failure through CommExceptionEvent and returns null.
 */
using GLib.Device.Interface;
using GLib.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace GLib.Device
{
    public class DevOPM_AQ2200 : AbstrDev_OPM, IDev_AQ2200Extra
    {
        public DevOPM_AQ2200(TCPConnection connection, int slot)
            :base(connection)
        {
            // Accepts slots 1 through 9 inclusive; the slot is passed as the first parameter of
            // each protocol call.
            if (slot < 1 || slot > 9)
                throw new ArgumentOutOfRangeException("槽位号为1~9");

            this.Slot = slot;

            // Runs after the base constructor has filled Protocols. It applies the Identify
            // protocol's own analysis to a byte list and casts the result to bool. First throws
            // when no protocol is named Identify.
            this.SetIdentifyMethod(data =>
            {
                var p = this.Protocols.First(x => x.Name == "Identify");

                return (bool)p.AnalysisResult(data);
            });
        }

        public int Slot { get; private set; }

        public override event EventHandler<CommExceptionEventArgs> CommExceptionEvent;

        /// <summary>
        /// Called from the base constructor before Slot is set, so it relies only on the static
        /// singleton and no instance state.
        /// </summary>
        protected override void InitProtocols()
        {
            this.Protocols = new List<Protocol>();

            // Each Select wraps the previous item, which is why the final step reaches the method
            // through d.d.d.d.d. A parser is looked up by the name in AnalysisAttribute with one
            // List<byte> parameter and stays null when no such method exists. Only Ask protocols
            // get an analysis delegate. The timeout is read in milliseconds from TimeoutAttribute,
            // and TimeSpan.Zero is used when it is absent.
            var protocols = typeof(ProtDev_OPM_AQ2200).GetMethods().Select(mi => new { mi, mode = mi.GetCustomAttribute(typeof(ProtocolModeAttribute)) as ProtocolModeAttribute})
                                    .Where(d => d.mi.ReturnType == typeof(List<byte>) && d.mode != null)
                                    .Select(d => new { d, ana = d.mi.GetCustomAttribute(typeof(AnalysisAttribute)) as AnalysisAttribute})
                                    .Select(d => new { d, to = d.d.mi.GetCustomAttribute(typeof(TimeoutAttribute)) as TimeoutAttribute })
                                    .Select(d => new { d, analysis = d.d.ana != null ? typeof(ProtDev_OPM_AQ2200).GetMethod(d.d.ana.AnalysisName, new Type[] { typeof(List<byte>) }) : null, })
                                    .Select(d => new { d, timeout = d.d.to != null ? d.d.to.TimeoutSpan : 0 })
                                    .Select(d => new Protocol(d.d.d.d.d.mi.Name, d.d.d.d.d.mode.ProtocolMode, pms => d.d.d.d.d.mi.Invoke(ProtDev_OPM_AQ2200.GetInstance(), pms) as List<byte>
                                                                                                            , d.d.analysis != null && d.d.d.d.d.mode.ProtocolMode == Protocol.ProtocolMode.Ask ?
                                                                                                                (AnalysisDelegate)(data => {
                                                                                                                            // Any exception thrown while parsing becomes
                                                                                                                            // AnalysisException, so an Ask call in progress
                                                                                                                            // treats it as an incomplete reply and keeps
                                                                                                                            // waiting.
                                                                                                                            try
                                                                                                                            {
                                                                                                                                        return d.d.analysis?.Invoke(ProtDev_OPM_AQ2200.GetInstance(), new object[] { data });
                                                                                                                            }
                                                                                                                            catch
                                                                                                                            {
                                                                                                                                        throw new AnalysisException("");
                                                                                                                            }
                                                                                                                        }) : null, (d.d.d.to != null ? TimeSpan.FromMilliseconds(d.timeout) : TimeSpan.Zero)
                                                                                                                                                                                                      ));
            // Replaces the empty list made above with the materialized protocols.
            this.Protocols = protocols.ToList();
        }

        /// <summary>
        /// A channel of 0 selects the connection's configured channel; for example,
        /// GetPower("1550") with a configured channel of 2 reads channel 2 at 1550.0.
        /// </summary>
        public override Nullable<double> GetPower(string wavelength, int channel = 0)
        {
            channel = channel == 0 ? this.GConnection.GetConnectParam.Channel : channel;

            try
            {
                double wavele;

                // Parsing uses the invariant culture, so "1310.5" reads the same under any locale.
                // The request is rejected when the text does not parse or when CheckOPMParam
                // returns true for the pair.
                if (!Double.TryParse(wavelength, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out wavele) || this.CheckOPMParam(channel, wavele))
                    throw new ArgumentOutOfRangeException("参数超出范围");

                // Sends the set-wavelength sequence only when the value differs from
                // _currentWavelength, compared as exact doubles.
                if (this._currentWavelength != wavele)
                    if (!this.SetWavelength(channel, wavele))
                        throw new Exception("设置功率计波长失败");

                return this.GetPower(channel);
            }
            catch (Exception e)
            {
                // Every failure, including timeouts and cancellation from InvokeProtocol, is
                // reported here and turned into a null result.
                this.CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(e));

                return null;
            }
        }

        protected bool CheckOPMParam(int channel, double wavelength) => ProtDev_OPM_AQ2200.GetInstance().CheckOpmParam(channel, wavelength);

        protected double _currentWavelength { get; set; }

        /// <summary>
        /// Rounds to one decimal and then checks it by reading the value back. For example, 1310.06
        /// is sent as 1310.1 and succeeds only if the device reports exactly 1310.1.
        /// </summary>
        protected bool SetWavelength(int channel, double wavelength)
        {
            wavelength = Math.Round(wavelength, 1);

            this.InvokeProtocol("SetWavelength", this.Slot, channel, wavelength);

            return (double)this.InvokeProtocol("GetWavelength", this.Slot, channel) == wavelength;
        }

        /// <summary>
        /// Continuous measurement is set and checked both before and after the read, and the read's
        /// dynamic result is converted to double.
        /// </summary>
        protected double GetPower(int channel)
        {
            this.SetContinuousMeasure(channel);

            double power = this.InvokeProtocol("GetPower", this.Slot, channel);

            this.SetContinuousMeasure(channel);

            return power;
        }

        /// <summary>
        /// Two separate protocol calls, so each waits its turn behind any call already running on
        /// this device.
        /// </summary>
        protected void SetContinuousMeasure(int channel)
        {
            this.InvokeProtocol("SetContinuousMeasure", this.Slot, channel);

            this.InvokeProtocol("CheckContinuousMeasure", this.Slot, channel);
        }
    }
}
