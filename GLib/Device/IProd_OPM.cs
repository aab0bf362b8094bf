namespace GLib.Device
{
    /// <summary>
    /// 工装用光功率计接口
    /// </summary>
    public interface IProd_OPM : IDev_OPM
    {
        /// <summary>
        /// 获取功率值
        /// </summary>
        /// <param name="wavelength">波长（中心波长）</param>
        /// <returns></returns>
        double? GetPower(string wavelength);

        /// <summary>
        /// 设置线性关系
        /// </summary>
        /// <param name="wavelength">波长（中心波长）</param>
        /// <param name="power">功率值</param>
        /// <param name="isLevelFirstPoint">是否是第一个点</param>
        /// <returns></returns>
        bool SetLinear(string wavelength, int level, double power, bool isLevelFirstPoint = false, bool isTotalFinalPoint = false);

        /// <summary>
        /// 设置比值零点
        /// </summary>
        /// <returns></returns>
        bool SetRatio(string wavelength, double actuallyPower);

        /// <summary>
        /// 清零比值
        /// </summary>
        /// <returns></returns>
        bool WipeRatio();

        /// <summary>
        /// 清零EEPROM
        /// </summary>
        /// <returns></returns>
        bool WipeEEPROM();
    }
}
