/*
 * Adds communication-level info, warning and error entries to ILog, so one implementation serves
 * both.
 */
using System;

namespace SyneZo.Core.Interfaces
{
    /// <summary>
    /// 通讯日志接口
    /// </summary>
    public interface ISocketLog : ILog
    {
        void SocketInfo(string message);
        void SocketWarn(string message);
        void SocketError(string message, Exception ex);
    }
}
