namespace GLib.IO
{
    using System;

    /// <summary>
    /// Raised when a link is made or lost; true means connected.
    /// </summary>
    public class ConnectEventArgs : EventArgs
    {
        /// <summary>
        /// 初始化<see cref="ConnectEventArgs"/>实例。
        /// </summary>
        /// <param name="isConnect">是否连接</param>
        public ConnectEventArgs(bool isConnect)
        {
            // Raised on timer or caller threads, so handlers may run off the UI thread.
            IsConnect = isConnect;
        }

        /// <summary>
        /// 获取或设置 是否连接
        /// </summary>
        public bool IsConnect { get; set; }
    }
}
