// Stand-in for the TouchSocket library (not served by any registry here): the closed,
// reconnection and session check-clear plugins.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TouchSocket.Sockets
{
    /// <summary>
    /// Only OnlySend is defined in this stub, while TouchSocket's CheckClearType also has
    /// OnlyReceive and All. The check in UseTcpSessionCheckClear looks only at the last send time,
    /// whatever type is set.
    /// </summary>
    public enum CheckClearType
    {
        /// <summary>
        /// 只以发送判断活跃
        /// </summary>
        OnlySend
    }

    public class ReconnectionOptions<TClient>
    {
        public TimeSpan PollingInterval { get; set; } = TimeSpan.FromSeconds(1);
        /// <summary>
        /// 第 n 次重连失败时调用
        /// </summary>
        public Func<TClient, int, Exception, Task> OnFailed { get; set; }
    }

    public class CheckClearOptions
    {
        public CheckClearType CheckClearType { get; set; }
        public TimeSpan Tick { get; set; } = TimeSpan.FromSeconds(60);
        public Func<ITcpClient, CheckClearType, Task> OnClose { get; set; }
    }

    public class PluginConfig
    {
        internal List<Func<ITcpClient, ClosingEventArgs, Task>> Closed { get; } = new List<Func<ITcpClient, ClosingEventArgs, Task>>();
        internal List<Func<TcpClient, Task>> Connected { get; } = new List<Func<TcpClient, Task>>();

        public PluginConfig AddTcpClosedPlugin(Func<ITcpClient, ClosingEventArgs, Task> plugin)
        {
            Closed.Add(plugin);
            return this;
        }

        /// <summary>
        /// 非主动断开后按间隔轮询重连，直到连上或被主动关闭
        /// </summary>
        public PluginConfig UseReconnection<TClient>(Action<ReconnectionOptions<TClient>> action) where TClient : TcpClient
        {
            var options = new ReconnectionOptions<TClient>();
            action(options);
            Closed.Add(async (c, e) =>
            {
                var client = (TClient)c;
                if (!client.CloseRequested)
                    _ = PollAsync(client, options);
                await e.InvokeNext();
            });
            return this;
        }

        private static async Task PollAsync<TClient>(TClient client, ReconnectionOptions<TClient> options) where TClient : TcpClient
        {
            for (int n = 1; !client.Online; n++)
            {
                await Task.Delay(options.PollingInterval);
                if (client.CloseRequested)
                    return;
                try
                {
                    await client.ConnectAsync(5000);
                }
                catch (Exception ex)
                {
                    if (options.OnFailed != null)
                        await options.OnFailed(client, n, ex);
                }
            }
        }

        /// <summary>
        /// 连接后按 Tick 检查，超过 Tick 无发送即交给 OnClose
        /// </summary>
        public PluginConfig UseTcpSessionCheckClear(Action<CheckClearOptions> action)
        {
            var options = new CheckClearOptions();
            action(options);
            Connected.Add(async client =>
            {
                while (client.Online)
                {
                    await Task.Delay(options.Tick);
                    if (client.Online && DateTime.Now - client.LastSendTime >= options.Tick)
                    {
                        if (options.OnClose != null)
                            await options.OnClose(client, options.CheckClearType);
                        return;
                    }
                }
            });
            return this;
        }
    }
}
