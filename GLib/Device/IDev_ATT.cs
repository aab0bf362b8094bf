namespace GLib.Device
{
    /// <summary>
    /// 光衰减器接口
    /// </summary>
    public interface IDev_ATT
    {
        /// <summary>
        /// 设置光衰减器
        /// </summary>
        /// <param name="wavelength">波长</param>
        /// <param name="param">参数（dB）</param>
        bool SetAttDevice(int wavelength, double param);

        /// <summary>
        /// 获取衰减值
        /// </summary>
        /// <returns></returns>
        double? GetAttValue();

        /// <summary>
        /// 获取波长
        /// </summary>
        /// <returns></returns>
        int? GetWavelength();
    }
}
