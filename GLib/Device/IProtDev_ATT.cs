namespace GLib.Device
{
    /// <summary>
    /// 协议底层光衰减器接口
    /// </summary>
    internal interface IProtDev_ATT : IProtDev
    {
        /// <summary>
        /// Wavelengths the attenuator accepts.
        /// </summary>
        int[] WavelengthArr { get; }

        /// <summary>
        /// 检查衰减参数
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        bool CheckAttParam(double param);
    }
}
