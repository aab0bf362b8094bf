using System;
using System.Collections.Generic;

namespace GLib.Device
{
    /// <summary>
    /// 协议设备底层接口
    /// </summary>
    internal interface IProtDev
    {
        /// <summary>
        /// 鉴别方法
        /// </summary>
        Func<List<byte>, bool> IdentifyMethod { get; set; }

        /// <summary>
        /// 使用提供的鉴别方法
        /// </summary>
        /// <param name="identify"></param>
        /// <returns></returns>
        List<byte> Identify(Func<List<byte>, bool> identify);

        /// <summary>
        /// 鉴别数据是所需的ID，需重写
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        bool Identify(List<byte> data);
    }
}
