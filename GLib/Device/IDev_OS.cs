namespace GLib.Device
{
    /// <summary>
    /// 光开关接口
    /// </summary>
    public interface IDev_OS
    {
        /// <summary>
        /// 设置OS通道
        /// </summary>
        /// <param name="channel">通道</param>
        /// <returns></returns>
        bool SetChannel(int channel);

        /// <summary>
        /// 获取OS通道
        /// </summary>
        /// <returns></returns>
        int? GetChannel();
    }
}
