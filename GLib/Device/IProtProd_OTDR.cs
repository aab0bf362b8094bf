using System.Collections.Generic;

namespace GLib.Device
{
    /// <summary>
    /// 协议工装用OTDR接口
    /// </summary>
    internal interface IProtProd_OTDR : IProtProd
    {
        /// <summary>
        /// 设置支持波长
        /// </summary>
        /// <param name="param">支持波长</param>
        /// <returns></returns>
        List<byte> SetSupportedWavelength(long param);

        /// <summary>
        /// 获取支持波长
        /// </summary>
        /// <returns></returns>
        List<byte> GetSupportedWavelength();

        /// <summary>
        /// 设置输出衰减器
        /// </summary>
        /// <param name="param">输出衰减值</param>
        /// <returns></returns>
        List<byte> SetOPT(string param);

        /// <summary>
        /// 设置输出探测电源
        /// </summary>
        /// <param name="param">电源类型</param>
        /// <returns></returns>
        List<byte> SetVBRA(int param);

        /// <summary>
        /// 设置关闭回显
        /// </summary>
        /// <returns></returns>
        List<byte> SetEchoClose();

        /// <summary>
        /// 查询驱动卡信息
        /// </summary>
        /// <returns></returns>
        List<byte> GetDrvInfo();

        /// <summary>
        /// 查询输出探测电源类型
        /// </summary>
        /// <returns></returns>
        List<byte> GetVBRA();

        /// <summary>
        /// 校准链路--内部光校准
        /// </summary>
        /// <returns></returns>
        List<byte> CalInner();

        /// <summary>
        /// 校准链路--可调衰减器校准
        /// </summary>
        /// <returns></returns>
        List<byte> CalATT();

        /// <summary>
        /// 校准链路--参考光校准
        /// </summary>
        /// <returns></returns>
        List<byte> CalRef();

        /// <summary>
        /// 校准链路--放大器校准
        /// </summary>
        /// <returns></returns>
        List<byte> CalAMP();

        /// <summary>
        /// 返回查询结果字符串的单行字符串
        /// </summary>
        /// <param name="data">数据</param>
        /// <returns></returns>
        long GetSingleRowByteString(List<byte> data);

        /// <summary>
        /// 解析驱动卡信息到字典
        /// </summary>
        /// <param name="data">数据</param>
        /// <returns></returns>
        Dictionary<string, object> GetDrvInfo(List<byte> data);

        /// <summary>
        /// 解析时域波形是否支持长时域
        /// </summary>
        /// <param name="data">数据</param>
        /// <returns></returns>
        bool GetLongTermSet(List<byte> data);
    }
}
