// Stand-in for the TouchSocket library (not served by any registry here): a TCP client over
// System.Net.Sockets that connects, sends, receives through an optional adapter and closes.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using TouchSocket.Core;

namespace TouchSocket.Sockets
{
    public delegate Task ReceivedEventHandler<TClient>(TClient client, ReceivedDataEventArgs e);
    public delegate Task ClosedEventHandler<TClient>(TClient client, ClosingEventArgs e);

    public interface ITcpClient
    {
        Task CloseAsync(string msg = "主动断开");
    }

    /// <summary>
    /// 远程地址
    /// </summary>
    public class RemoteHost
    {
        public string Host { get; private set; }
        public int Port { get; private set; }

        internal static RemoteHost Parse(string address)
        {
            var uri = new Uri(address.Contains("://") ? address : "tcp://" + address);
            return new RemoteHost { Host = uri.Host, Port = uri.Port > 0 ? uri.Port : 80 };
        }

        public override string ToString() => $"{Host}:{Port}";
    }

    /// <summary>
    /// 收到的一包数据（有适配器时为完整的包）
    /// </summary>
    public class ReceivedDataEventArgs
    {
        internal ReceivedDataEventArgs(byte[] data)
        {
            Memory = data;
        }

        public ReadOnlyMemory<byte> Memory { get; }
        public ReadOnlyMemory<byte> ByteBlock => Memory;
    }

    /// <summary>
    /// 断开事件参数；InvokeNext 调用下一个断开插件
    /// </summary>
    public class ClosingEventArgs
    {
        private readonly ITcpClient _client;
        private readonly List<Func<ITcpClient, ClosingEventArgs, Task>> _plugins;
        private int _next;

        internal ClosingEventArgs(ITcpClient client, string message, List<Func<ITcpClient, ClosingEventArgs, Task>> plugins)
        {
            _client = client;
            Message = message;
            _plugins = plugins;
        }

        public string Message { get; }

        public Task InvokeNext()
        {
            return _next < _plugins.Count ? _plugins[_next++](_client, this) : Task.CompletedTask;
        }
    }

    public class TcpClient : ITcpClient, IDisposable
    {
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private TouchSocketConfig _config = new TouchSocketConfig();
        private FixedHeaderPackageAdapter _adapter;
        private int _online;
        private int _disposed;

        protected NetworkStream Stream { get; private set; }

        public RemoteHost RemoteIPHost => _config.RemoteIPHost;
        public bool Online => Volatile.Read(ref _online) == 1;
        /// <summary>
        /// 最近一次主动关闭后为 true，重连插件据此停止
        /// </summary>
        internal bool CloseRequested { get; private set; }
        internal DateTime LastSendTime { get; private set; }

        public event ReceivedEventHandler<ITcpClient> Received;
        public event ClosedEventHandler<ITcpClient> Closed;

        /// <summary>
        /// 为 false 时不启动接收循环，由子类自行读取
        /// </summary>
        protected virtual bool ReceiveLoop => true;

        public Task SetupAsync(TouchSocketConfig config)
        {
            _config = config;
            return Task.CompletedTask;
        }

        public async Task ConnectAsync(int millisecondsTimeout = 5000)
        {
            if (Volatile.Read(ref _disposed) == 1)
                throw new ObjectDisposedException(nameof(TcpClient));
            if (Online)
                return;
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            try
            {
                using (var cts = new CancellationTokenSource(millisecondsTimeout))
                    await socket.ConnectAsync(RemoteIPHost.Host, RemoteIPHost.Port, cts.Token);
            }
            catch (OperationCanceledException)
            {
                socket.Dispose();
                throw new TimeoutException($"连接 {RemoteIPHost} 超时");
            }
            catch
            {
                socket.Dispose();
                throw;
            }

            Stream = new NetworkStream(socket, true);
            _adapter = _config.AdapterFactory?.Invoke();
            CloseRequested = false;
            LastSendTime = DateTime.Now;
            Volatile.Write(ref _online, 1);
            Log(LogLevel.Info, $"已连接 {RemoteIPHost}");
            foreach (var connected in _config.Plugins.Connected)
                _ = connected(this);
            if (ReceiveLoop)
                _ = ReceiveAsync(Stream);
        }

        public async Task SendAsync(byte[] data)
        {
            if (!Online)
                throw new InvalidOperationException("客户端未连接");
            var frame = _adapter == null ? data : _adapter.Pack(data);
            await _sendLock.WaitAsync();
            try
            {
                await Stream.WriteAsync(frame);
                LastSendTime = DateTime.Now;
                Log(LogLevel.Debug, $"发送 {frame.Length} 字节");
            }
            finally
            {
                _sendLock.Release();
            }
        }

        public async Task CloseAsync(string msg = "主动断开")
        {
            CloseRequested = true;
            await OnClosedAsync(msg);
        }

        /// <summary>
        /// 释放：断开连接，此后不再连接，重连插件随之停止
        /// </summary>
        public void Dispose()
        {
            Volatile.Write(ref _disposed, 1);
            _ = CloseAsync("已释放");
        }

        private async Task ReceiveAsync(NetworkStream stream)
        {
            var buffer = new byte[64 * 1024];
            var reason = "远程主机已断开";
            try
            {
                int count;
                while ((count = await stream.ReadAsync(buffer)) > 0)
                {
                    Log(LogLevel.Debug, $"收到 {count} 字节");
                    var packages = _adapter == null
                        ? new List<byte[]> { buffer.AsSpan(0, count).ToArray() }
                        : _adapter.Unpack(buffer.AsSpan(0, count));
                    foreach (var package in packages)
                        await OnReceivedAsync(package);
                }
            }
            catch (Exception ex)
            {
                reason = ex.Message;
            }
            await OnClosedAsync(reason);
        }

        private async Task OnReceivedAsync(byte[] package)
        {
            if (Received == null)
                return;
            foreach (ReceivedEventHandler<ITcpClient> handler in Received.GetInvocationList())
            {
                try
                {
                    await handler(this, new ReceivedDataEventArgs(package));
                }
                catch (Exception ex)
                {
                    Log(LogLevel.Error, $"接收处理异常: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// 只处理一次断开：释放连接，依次通知 Closed 事件与断开插件
        /// </summary>
        protected async Task OnClosedAsync(string msg)
        {
            if (Interlocked.Exchange(ref _online, 0) == 0)
                return;
            Stream?.Dispose();
            Log(LogLevel.Info, $"连接已断开: {msg}");
            var e = new ClosingEventArgs(this, msg, _config.Plugins.Closed);
            try
            {
                if (Closed != null)
                {
                    foreach (ClosedEventHandler<ITcpClient> handler in Closed.GetInvocationList())
                        await handler(this, e);
                }
                await e.InvokeNext();
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, $"断开处理异常: {ex.Message}");
            }
        }

        private void Log(LogLevel level, string message)
        {
            _config.Container.Log(level, message);
        }
    }
}
