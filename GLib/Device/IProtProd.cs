using System.Collections.Generic;

namespace GLib.Device
{
    /// <summary>
    /// 协议设备产品接口
    /// </summary>
    internal interface IProtProd : IProtDev
    {
        /// <summary>
        /// 获取版本
        /// </summary>
        /// <returns></returns>
        List<byte> GetSoftVer();

        /// <summary>
        /// 获取序列号
        /// </summary>
        /// <returns></returns>
        List<byte> GetSN();

        /// <summary>
        /// 设置序列号
        /// </summary>
        /// <param name="param">序列号值</param>
        /// <returns></returns>
        List<byte> SetSN(string param);

        /// <summary>
        /// 设置时间
        /// </summary>
        /// <returns></returns>
        List<byte> SetTime();

        /// <summary>
        /// 解析软件版本信息包
        /// </summary>
        /// <param name="data">数据</param>
        /// <returns></returns>
        Dictionary<string, object> GetSoftVer(List<byte> data);

        /// <summary>
        /// 判断操作是否成功
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        bool CheckOk(List<byte> data);
    }
}
