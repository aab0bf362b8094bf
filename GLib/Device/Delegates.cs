using System.Collections.Generic;

namespace GLib.Device
{
    /// <summary>
    /// 指令委托
    /// </summary>
    /// <param name="pms"></param>
    /// <returns></returns>
    public delegate List<byte> OrderDelegate(params object[] pms);

    /// <summary>
    /// 解析委托
    /// </summary>
    /// <param name="data"></param>
    /// <returns></returns>
    public delegate object AnalysisDelegate(List<byte> data);
}
