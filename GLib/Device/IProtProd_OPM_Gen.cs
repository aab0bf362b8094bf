using System;
using System.Collections.Generic;

namespace GLib.Device
{
    /// <summary>
    /// 协议通用光功率计接口
    /// </summary>
    internal interface IProtProd_OPM_Gen : IProtProd_OPM
    {
        /// <summary>
        /// 获取光模块波长
        /// </summary>
        /// <returns></returns>
        List<byte> GetWavelength();

        /// <summary>
        /// 获取指定波长的功率
        /// </summary>
        /// <param name="param">波长</param>
        /// <param name="verify">校验波长参数的委托</param>
        /// <returns></returns>
        List<byte> GetPower(string param, Func<string, bool> verify);

        /// <summary>
        /// 获取自动通道波长的功率
        /// </summary>
        /// <returns></returns>
        List<byte> GetPower();

        /// <summary>
        /// 获取电压值
        /// </summary>
        /// <returns></returns>
        List<byte> GetVolt();

        /// <summary>
        /// 解析查询到的光模块波长
        /// </summary>
        /// <param name="data">数据</param>
        /// <returns>波长</returns>
        string GetWavelength(List<byte> data);

        /// <summary>
        /// 解析查询到的功率值数据
        /// </summary>
        /// <param name="data">数据</param>
        /// <returns></returns>
        double GetPower(List<byte> data);
    }
}
