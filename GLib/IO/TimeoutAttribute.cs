namespace GLib.IO
{
    using System;

    /// <summary>
    /// Request方法的超时时间。
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class TimeoutAttribute : Attribute
    {
        /// <summary>
        /// The unit is not fixed here; it is up to the code reading the attribute.
        /// </summary>
        public long TimeoutSpan;

        /// <summary>
        /// 初始化<see cref="TimeoutAttribute"/>实例。
        /// </summary>
        /// <param name="timeout">超时时间</param>
        public TimeoutAttribute(long timeout)
        {
            TimeoutSpan = timeout;
        }
    }
}
