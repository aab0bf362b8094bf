namespace GLib.IO
{
    using System;

    /// <summary>
    /// Carries the bytes of one read or one framed message to handlers.
    /// </summary>
    public class MessageArrivedEventArgs : EventArgs
    {
        /// <summary>
        /// 初始化<see cref="MessageArrivedEventArgs"/>实例。
        /// </summary>
        /// <param name="buff">读取到的缓存</param>
        public MessageArrivedEventArgs(byte[] buff)
        {
            // The array is handed over as is; the serial link gives raw bytes, the TCP links whole
            // framed text.
            Buff = buff;
        }

        /// <summary>
        /// 获取或设置 读取到的缓存
        /// </summary>
        public byte[] Buff { get; set; }
    }
}
