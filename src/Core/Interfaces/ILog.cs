/*
 * Logging contract with info, warning and error levels; Error may also carry an exception.
 */
using System;

namespace SyneZo.Core.Interfaces
{
    /// <summary>
    /// 日志接口，由调用方注入
    /// </summary>
    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message, Exception ex = null);
    }
}
