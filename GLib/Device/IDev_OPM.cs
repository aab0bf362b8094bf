namespace GLib.Device
{
    /// <summary>
    /// 光源功率计接口
    /// </summary>
    public interface IDev_OPM
    {
        /// <summary>
        /// 获取功率值
        /// </summary>
        /// <param name="wavelength">波长（中心波长）</param>
        /// <param name="channel">通道，默认0</param>
        /// <returns></returns>
        double? GetPower(string wavelength, int channel = 0);
    }
}
