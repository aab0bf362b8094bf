/*
 * Declares one event for reporting communication failures to subscribers.
 */
using System;

namespace GLib.Device
{
    /// <summary>
    /// 通信中断事件接口
    /// </summary>
    public interface ICommExceptionEvent
    {
        event EventHandler<CommExceptionEventArgs> CommExceptionEvent;
    }
}
