using System;
using System.Collections.Generic;

namespace GLib.Device
{
    /// <summary>
    /// 协议工装用光功率计接口
    /// </summary>
    internal interface IProtProd_OPM : IProtProd
    {
        /// <summary>
        /// 设置波长
        /// </summary>
        /// <param name="param">波长值</param>
        /// <param name="verify">校验波长参数的委托</param>
        /// <returns></returns>
        List<byte> SetWavelength(string param, Func<string, bool> verify);

        /// <summary>
        /// 设置比值零点
        /// </summary>
        /// <param name="param">实际功率dBm</param>
        /// <returns></returns>
        List<byte> SetRatio(double param);

        /// <summary>
        /// 进入设置模式
        /// </summary>
        /// <returns></returns>
        List<byte> EnterSetMode();

        /// <summary>
        /// 保存校准数据
        /// </summary>
        /// <returns></returns>
        List<byte> CalSave();

        /// <summary>
        /// 退出设置模式p
        /// </summary>
        /// <returns></returns>
        List<byte> ExitSetMode();

        /// <summary>
        /// 设置功率计档位
        /// </summary>
        /// <param name="level"></param>
        /// <returns></returns>
        List<byte> SetLevel(int level);

        /// <summary>
        /// 设置线性点
        /// </summary>
        /// <param name="point_1or2"></param>
        /// <param name="power"></param>
        /// <returns></returns>
        List<byte> SetLinearPoint(int point_1or2, double power);

        /// <summary>
        /// 清零比值
        /// </summary>
        /// <returns></returns>
        List<byte> WipeRatio();

        /// <summary>
        /// 清零EEPROM
        /// </summary>
        /// <returns></returns>
        List<byte> WipeEEPROM();

        /// <summary>
        /// 清零历史记录
        /// </summary>
        /// <returns></returns>
        List<byte> WipeHistory();

        /// <summary>
        /// 设置自动关机
        /// </summary>
        /// <param name="isAutoOff">是否自动关机</param>
        /// <returns></returns>
        List<byte> SetAutoPowerOff(bool isAutoOff);

        /// <summary>
        /// 解析查询到的电压值数据
        /// </summary>
        /// <param name="data">数据</param>
        /// <returns></returns>
        double GetVolt(List<byte> data);
    }
}
