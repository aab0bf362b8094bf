using System.Collections.Generic;

namespace GLib.IO
{
    /// <summary>
    /// Serial connection contract: call Init with the parameters first, then Connect, before any
    /// Write.
    /// </summary>
    public interface IConnection
    {
        /// <summary>
        /// 初始化连接参数
        /// </summary>
        /// <param name="connectParam"></param>
        void Init(ConnectParam connectParam);

        /// <summary>
        /// 连接
        /// </summary>
        /// <returns></returns>
        bool Connect();

        /// <summary>
        /// 断开
        /// </summary>
        void DisConnect();

        /// <summary>
        /// 写入数据
        /// </summary>
        /// <param name="data"></param>
        void Write(List<byte> data);
    }
}
