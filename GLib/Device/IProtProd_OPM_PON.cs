using System;
using System.Collections.Generic;

namespace GLib.Device
{
    /// <summary>
    /// 协议PON光功率计接口
    /// </summary>
    internal interface IProtProd_OPM_PON : IProtProd_OPM
    {
        /// <summary>
        /// 获取功率值
        /// </summary>
        /// <param name="wavelength">波长</param>
        /// <param name="verify">校验波长参数的委托</param>
        /// <returns></returns>
        List<byte> GetPower(string wavelength, Func<string, bool> verify);

        /// <summary>
        /// 解析查询到的功率值数据
        /// </summary>
        /// <param name="data">数据</param>
        /// <returns></returns>
        double GetPower(List<byte> data);

        /// <summary>
        /// 获取电压值
        /// </summary>
        /// <param name="wavelength"></param>
        /// <param name="verify"></param>
        /// <returns></returns>
        List<byte> GetVolt(string wavelength, Func<string, bool> verify);

        /// <summary>
        /// 设置隔离度
        /// </summary>
        /// <param name="isolation">隔离度</param>
        /// <returns></returns>
        List<byte> SetIso(string isolation);
    }
}
