/*
 * Wraps one device command as a name, a mode, a timeout in milliseconds and two delegates, one
 * that builds the bytes to send and one that turns received bytes into a result. The constructor
 * checks that each mode has the delegates and timeout it needs. Order and AnalysisResult simply
 * forward their arguments to those delegates.
 */
using System;
using System.Collections.Generic;

namespace GLib.Device
{
    /// <summary>
    /// 通信协议解析编辑模块
    /// </summary>
    public class Protocol
    {
        /// <summary>
        /// 协议类型枚举
        /// 询问-回答  
        /// 单向回答 
        /// 单向发送 
        /// 单向接收
        /// </summary>
        public enum ProtocolMode
        {
            /// <summary>
            /// Ask is 0, the default value, so a mode that was never set counts as Ask.
            /// </summary>
            Ask = default,
            Answer = 1,
            Send = 2,
            Accept = 3
        }

        /// <summary>
        /// 方法代理(构造数据）
        /// </summary>
        private OrderDelegate OrderDelegate { get; }

        /// <summary>
        /// 方法代理(解析）
        /// </summary>
        private AnalysisDelegate AnalysisDelegate { get; }

        /// <summary>
        /// 协议名称
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// 超时异常判断
        /// </summary>
        public double Timespan { get; private set; }

        /// <summary>
        /// 协议模式
        /// </summary>
        public ProtocolMode Mode { get; private set; }

        /// <summary>
        /// 构造方法
        /// </summary>
        public Protocol(string name, ProtocolMode mode, OrderDelegate orderDelegate, AnalysisDelegate analysisDelegate, TimeSpan timeSpan)
        {
            Name = name;
            Mode = mode;
            OrderDelegate = orderDelegate;
            AnalysisDelegate = analysisDelegate;
            // Stored as milliseconds, so a two-second span gives 2000.
            Timespan = timeSpan.TotalMilliseconds;
            // Ask needs both delegates and a nonzero timeout, Answer needs both delegates, Send
            // needs only the builder, and Accept needs the parser and a timeout. A value outside
            // the enum is not checked at all. Every failed check throws ArgumentNullException,
            // including the zero-timeout case.
            switch (Mode)
            {
                case ProtocolMode.Ask:
                    if (OrderDelegate == null || AnalysisDelegate == null || timeSpan == TimeSpan.Zero)
                        throw new ArgumentNullException();
                    break;
                case ProtocolMode.Answer:
                    if (OrderDelegate == null || AnalysisDelegate == null)
                        throw new ArgumentNullException();
                    break;
                case ProtocolMode.Send:
                    if (OrderDelegate == null)
                        throw new ArgumentNullException();
                    break;
                case ProtocolMode.Accept:
                    if (AnalysisDelegate == null || timeSpan == TimeSpan.Zero)
                        throw new ArgumentNullException();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 编写命令结果
        /// </summary>
        public List<byte> Order(params object[] pms) => OrderDelegate?.Invoke(pms);

        /// <summary>
        /// 解析信号结果
        /// </summary>
        public object AnalysisResult(List<byte> data) => AnalysisDelegate?.Invoke(data);

        public override string ToString() => Name;
    }
}
