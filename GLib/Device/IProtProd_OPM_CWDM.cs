using System.Collections.Generic;

namespace GLib.Device
{
    /// <summary>
    /// 协议CWDM光功率计接口
    /// </summary>
    internal interface IProtProd_OPM_CWDM : IProtProd_OPM
    {
        /// <summary>
        /// 获取功率值
        /// </summary>
        /// <param name="param">参数组，默认get all power</param>
        /// <returns></returns>
        List<byte> GetPower(string param);

        /// <summary>
        /// 设置OS
        /// </summary>
        /// <param name="param">设置与否</param>
        /// <returns></returns>
        List<byte> SetOSEnable(bool param);
    }
}
