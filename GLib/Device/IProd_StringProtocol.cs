using System.Collections.Generic;

namespace GLib.Device
{
    /// <summary>
    /// 工装用字符串协议设备接口
    /// </summary>
    public interface IProd_StringProtocol
    {
        /// <summary>
        /// 获取产品型号
        /// </summary>
        /// <returns></returns>
        string GetProductName();

        /// <summary>
        /// 获取产品序列号
        /// </summary>
        /// <returns></returns>
        string GetSN();

        /// <summary>
        /// 获取版本号
        /// </summary>
        /// <returns></returns>
        Dictionary<string, object> GetSoftVer();

        /// <summary>
        /// 获取电压值
        /// </summary>
        /// <returns></returns>
        double? GetVolt(string wavelength, bool isInCalModel = true, int level = 0);

        /// <summary>
        /// 设置自动关机
        /// </summary>
        /// <returns></returns>
        bool SetAutoPowerOff();

        /// <summary>
        /// 设置蓝牙名
        /// </summary>
        /// <param name="param">参数</param>
        /// <returns></returns>
        bool SetBTName(string param);

        /// <summary>
        /// 设置产品型号
        /// </summary>
        /// <param name="param">参数</param>
        /// <returns></returns>
        bool SetProductName(string param);

        /// <summary>
        /// 设置产品序列号
        /// </summary>
        /// <param name="param">参数</param>
        /// <returns></returns>
        bool SetSN(string param);

        /// <summary>
        /// 设置时间
        /// </summary>
        /// <returns></returns>
        bool SetTime();
    }
}
