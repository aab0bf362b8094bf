/*
 * Defines the event data that carries an exception from asynchronous device communication, three
 * exception types that carry only a message, and an attribute that has no members.
 */
using System;

namespace GLib.Device
{
    /// <summary>
    /// 异步通信设备异常事件状态类
    /// </summary>
    public class CommExceptionEventArgs : EventArgs
    {
        /// <summary>
        /// 构造方法
        /// </summary>
        public CommExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }
        public Exception Exception { get; private set; }

        /// <summary>
        /// Returns only the wrapped exception's message, so a null Exception makes this call throw
        /// NullReferenceException.
        /// </summary>
        public override string ToString() => Exception.Message;
    }

    /// <summary>
    /// 数据分析异常，如收到不属于本设备的数据
    /// </summary>
    public class AnalysisException : Exception
    {
        public AnalysisException(string message) : base(message) { }
    }

    /// <summary> 连接中断异常 </summary>
    public class BreakConnectException : Exception
    {
        public BreakConnectException(string message) : base(message) { }

    }

    public class UnIdentifyException : Exception
    {
        public UnIdentifyException(string message) : base(message) { }
    }

    /// <summary>
    /// Func函数关闭属性
    /// </summary>
    public class FuncDisableAttribute : Attribute
    {
        public FuncDisableAttribute() { }
    }

}
