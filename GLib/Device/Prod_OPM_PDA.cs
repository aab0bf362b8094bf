/*
 * Drives an optical power meter through protocols built by reflection from the ProtProd_OPM_PDA
 * command set, and limits wavelengths to a fixed list. Each constructor installs VerifyWavelength,
 * which is passed with the wavelength into the GetPower and SetWavelength protocol calls. The
 * Connection constructor also routes identification through the Identify protocol's analysis. The
 * public wrappers catch every exception, raise CommExceptionEvent with it, and return null or
 * false instead of throwing. TrySetWavelength remembers the last wavelength sent, so repeated
 * requests for the same one skip the device.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using GLib.IO;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace GLib.Device
{
  public class Prod_OPM_PDA : Prod_OPM_Gen
  {
    public override event EventHandler<CommExceptionEventArgs> CommExceptionEvent;

    public Prod_OPM_PDA(string portName) : base(portName)
    {
      // A value passes only if it matches the CW/DU digit pattern and is one of the eight listed
      // entries, so no DU value passes: "CW1550" gives true, "CW1551" fits the pattern but not the
      // list and gives false, and null gives false.
      VerifyWavelength = wavelength =>
      {
        if (wavelength == null) return false;

        string pattern = @"^(CW|DU)[1-9][\d]+$";  //0-9
        if (Regex.Match(wavelength, pattern).Success)
        {
          if (new List<string>
          {
            "CW850",
            "CW1270",
            "CW1300",
            "CW1310",
            "CW1490",
            "CW1550",
            "CW1577",
            "CW1625",
          }.IndexOf(wavelength) >= 0)
            return true;
        }
        return false;
      };
    }

    public Prod_OPM_PDA(Connection connection) : base(connection)
    {
      VerifyWavelength = wavelength =>
      {
        if (wavelength == null) return false;

        string pattern = @"^(CW|DU)[1-9][\d]+$"; //0-9
        if (Regex.Match(wavelength, pattern).Success)
        {
          if (new List<string>
          {
            "CW850",
            "CW1270",
            "CW1300",
            "CW1310",
            "CW1490",
            "CW1550",
            "CW1577",
            "CW1625",
          }.IndexOf(wavelength) >= 0)
            return true;
        }
        return false;
      };

      // Only this constructor replaces the identify check: the reply goes to the analysis of the
      // protocol named Identify, and its result is cast to bool; First throws if no protocol has
      // that name.
      SetIdentifyMethod(data => (bool)Protocols.First(x => x.Name == "Identify").AnalysisResult(data));
    }

    protected override void InitProtocols()
    {
      Protocols = new List<Protocol>();

      // Each public method of ProtProd_OPM_PDA that returns List<byte>, has ProtocolModeAttribute
      // and lacks FuncDisableAttribute becomes a Protocol named after the method, whose builder
      // invokes it on the shared instance. The reply parser named by AnalysisAttribute must take
      // one List<byte> and is attached only in Ask mode; without TimeoutAttribute the timeout is
      // TimeSpan.Zero.
      var ProtocolList = from mi in typeof(ProtProd_OPM_PDA).GetMethods()
                           let attr = mi.GetCustomAttribute(typeof(ProtocolModeAttribute)) as ProtocolModeAttribute
                           let dis = mi.GetCustomAttribute(typeof(FuncDisableAttribute)) as FuncDisableAttribute
                           where mi.ReturnType == typeof(List<byte>) && attr != null&& dis == null
                           let analysisattr = mi.GetCustomAttribute(typeof(AnalysisAttribute)) as AnalysisAttribute
                           let toattr = mi.GetCustomAttribute(typeof(TimeoutAttribute)) as TimeoutAttribute
                           let analysis = analysisattr != null ? typeof(ProtProd_OPM_PDA).GetMethod(analysisattr.AnalysisName,
                             new[] {typeof(List<byte>)}) : null
                           let timeout = toattr != null ? toattr.TimeoutSpan : 0
                           select new Protocol(mi.Name, attr.ProtocolMode, pms => mi.Invoke(ProtProd_OPM_PDA.GetInstance(), pms) as List<byte>,
                             analysis != null && attr.ProtocolMode == Protocol.ProtocolMode.Ask ? new AnalysisDelegate(d =>
                             {
                               try
                               {
                                 return analysis?.Invoke(ProtProd_OPM_PDA.GetInstance(), new object[] { d });
                               }
                               catch (Exception e)
                               {
                                  // Any failure while parsing is rethrown as AnalysisException
                                  // carrying only the caught exception's message.
                                  throw new AnalysisException(e.Message);
                               }
                             }) : null, toattr != null ? TimeSpan.FromMilliseconds(timeout) : TimeSpan.Zero);
      Protocols = ProtocolList.ToList();
    }

    public override double? GetPower(string wavelength, int channel = 0)
    {
      // channel is ignored; the call behaves exactly like the one-argument overload.
      return GetPower(wavelength);
    }

    public override double? GetPower(string wavelength)
    {
      try
      {
        return  InvokeProtocol("GetPower", new object[] { wavelength, VerifyWavelength });
      }
      catch (Exception e)
      {
         // Failures are reported through the event and turned into null rather than thrown.
         CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(e));
        return null;
      }
    }

    public bool EnterSet()
    {
      try
      {
        // An exception while entering set mode becomes a false result plus a CommExceptionEvent.
        EnterSetMode();
        return true;
      }
      catch (Exception e)
      {
         CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(e));
        return false;
      }

    }

    public bool SaveRatio()
    {
      try
      {
        // Saving the ratio is done by leaving set mode with true; a failure raises the event and
        // returns false.
        ExitSetMode(true);
        return true;
      }
      catch (Exception e)
      {
         CommExceptionEvent?.Invoke(this, new CommExceptionEventArgs(e));
        return false;
      }
    }

    protected override bool TrySetWavelength(string wavelength, out Exception e)
    {
      try
      {
        // currentWavelength is updated only after the protocol call returns, so a failed set
        // leaves it unchanged and the next request for the same value is sent again.
        if (currentWavelength != wavelength)
        {
          InvokeProtocol("SetWavelength", new object[] { wavelength, VerifyWavelength });
          currentWavelength = wavelength;
          // The WAVEDELAY wait runs only after an actual change and blocks the calling thread.
          Task.Delay(WAVEDELAY).Wait();
        }
        e = null;
        return true;
      }
      catch (Exception exception)
      {
        e = exception;
        return false;
      }
    }
  }

}
