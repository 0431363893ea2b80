/*
 * Keeps a bounded set of TouchSocket HTTP clients to one configured host so callers can rent a
 * link, send a request on it and hand it back. A SemaphoreSlim sized to the capacity is taken on
 * each successful RentAsync and released on the matching Return, so rented links never exceed the
 * capacity, while idle links wait in a concurrent queue. RentAsync drains that queue looking for
 * an online client and creates a new one only when none is usable. Return either requeues the
 * client or discards it. An alive counter rises on each successful creation and falls on each
 * discard, and Dispose closes the idle links.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using TouchSocket.Core;
using TouchSocket.Http;
using TouchSocket.Sockets;
using SyneZo.ConnServices.Models;
using SyneZo.Core.Interfaces;

namespace SyneZo.ConnServices.Services
{
    /// <summary>
    /// HTTP 逻辑连接池（池化逻辑连接，不是 HTTP/2 同连接多路复用）。
    ///
    /// 模型：一个池固定配置（IP:Port），池容量 = <see cref="HttpConfig.MaxPoolSize"/>，
    /// 即该 IP:Port 上同时存活的 HTTP 逻辑链路上限，
    /// 不是“某条 TCP 上的多路复用”。
    ///
    /// 调用方以 租借→请求→归还 的方式使用：
    /// <code>
    /// var client = await pool.RentAsync();
    /// try { ... await client.RequestAsync(request, cts.Token); }
    /// finally { pool.Return(client, healthy); } // healthy=false 时丢弃，下次按需重建
    /// </code>
    ///
    /// 容量用 <see cref="SemaphoreSlim"/> 兜底：已达 MaxPoolSize 时 <see cref="RentAsync"/>
    /// 异步等待，无法无界建连；存活计数单独维护（<see cref="AliveCount"/>）。
    /// </summary>
    public sealed class HttpConnectionPool : IDisposable
    {
        private readonly HttpConfig _config;
        private readonly int _maxSize;
        private readonly ISocketLog _log;
        /// <summary>
        /// One permit per link a caller may hold, taken by a successful RentAsync and given back by
        /// Return, so Return must be called once for every client that RentAsync handed out.
        /// </summary>
        private readonly SemaphoreSlim _gate;
        /// <summary>
        /// Clients that are not rented right now; each one here still counts in _aliveCount until
        /// it is discarded.
        /// </summary>
        private readonly ConcurrentQueue<HttpClient> _idle = new ConcurrentQueue<HttpClient>();

        /// <summary>
        /// Incremented in CreateAsync only after a successful connect and decremented once per
        /// Discard, so it counts links that were created and not yet discarded.
        /// </summary>
        private int _aliveCount;
        /// <summary>
        /// Running total of successful creations, used only in log text and never decremented.
        /// </summary>
        private int _totalCreated;
        /// <summary>
        /// 0 while open and 1 after Dispose; Interlocked.Exchange lets only the first Dispose do
        /// the cleanup.
        /// </summary>
        private int _disposed;

        public HttpConnectionPool(HttpConfig config, ISocketLog log = null)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _log = log;
            // <=0 时降级为 1
            _maxSize = config.MaxPoolSize > 0 ? config.MaxPoolSize : 1;
            // Initial and maximum count are both the capacity, so every permit is free at start
            // and each Release must pair with an earlier wait.
            _gate = new SemaphoreSlim(_maxSize, _maxSize);
        }

        /// <summary>池容量（即该 IP:Port 上同时存活的 HTTP 逻辑链路上限）</summary>
        public int MaxPoolSize => _maxSize;

        /// <summary>当前存活（已租借 + 空闲）的链路数</summary>
        public int AliveCount => Volatile.Read(ref _aliveCount);

        /// <summary>当前空闲可复用的链路数</summary>
        public int IdleCount => _idle.Count;

        /// <summary>池是否已释放</summary>
        public bool IsDisposed => Volatile.Read(ref _disposed) == 1;

        /// <summary>
        /// 租借一条可用链路。
        /// 优先复用空闲链路；空闲链路已死时丢弃并按需新建；已达上限则异步等待。
        /// </summary>
        public async Task<HttpClient> RentAsync()
        {
            ThrowIfDisposed();
            // Waits with no timeout and no cancellation token while every permit is held, until
            // some caller returns a link.
            await _gate.WaitAsync().ConfigureAwait(false);
            // Any exception in this block, including the disposed recheck and a failed connect,
            // gives the permit back before rethrowing, so a failed rent never keeps a permit.
            try
            {
                // Checked again after the wait because Dispose may have run while this caller was
                // queued on the semaphore.
                if (IsDisposed)
                    throw new ObjectDisposedException(nameof(HttpConnectionPool));

                // Idle clients are tried in FIFO order; with two dead links and then a live one
                // queued, two are discarded and the third is returned.
                while (_idle.TryDequeue(out var client))
                {
                    if (IsAlive(client))
                        return client;
                    Discard(client); // 死链路丢弃，腾出名额
                }

                // Reached when the queue was empty or held only dead links; the permit taken above
                // now belongs to the new client.
                return await CreateAsync().ConfigureAwait(false);
            }
            catch
            {
                _gate.Release(); // 新建失败，归还名额，避免无限等待
                throw;
            }
        }

        /// <summary>
        /// 归还一条链路。healthy=false 或链路已死时丢弃并释放名额，否则回到空闲队列复用。
        /// 池已释放时直接丢弃。
        /// </summary>
        public void Return(HttpClient client, bool healthy)
        {
            // A null client releases no permit, so the permit of a rented client is freed only
            // when that client itself is passed here.
            if (client == null)
                return;

            // After Dispose nothing is requeued, so clients returned late are closed instead of
            // sitting in the emptied queue.
            if (!IsDisposed && healthy && IsAlive(client))
            {
                _idle.Enqueue(client);
            }
            else
            {
                Discard(client);
            }

            // Released on both branches; a discarded link frees its slot so a later RentAsync can
            // create a replacement.
            _gate.Release();
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 1)
                return;

            // Only idle clients are closed here; rented ones are discarded when their holders call
            // Return, because IsDisposed is then true.
            while (_idle.TryDequeue(out var client))
                Discard(client);

            _log?.SocketInfo("HTTP连接池已释放");
        }

        /// <summary>
        /// Targets _config.HttpUrl, attaches the plugins, then sets up and connects with a 5000 ms
        /// timeout; the counters change only once the connect has succeeded.
        /// </summary>
        private async Task<HttpClient> CreateAsync()
        {
            var client = new HttpClient();
            var config = new TouchSocketConfig();
            config.SetRemoteIPHost(_config.HttpUrl);
            config.ConfigurePlugins(a =>
            {
                a.AddTcpClosedPlugin(async (c, e) =>
                {
                    _log?.Warn("Http客户端断开连接");
                    await e.InvokeNext();
                });
                // The client retries its own connection once a second, so a link can come back
                // online while idle or rented without the pool's involvement.
                a.UseReconnection<HttpClient>(options =>
                {
                    options.PollingInterval = TimeSpan.FromSeconds(1);
                    options.OnFailed = async (c, n, e) =>
                    {
                        _log?.Warn($"Http连接第{n}次失败，正在重连...");
                    };
                });
                // Closes the link when the check, looking at send activity only, finds none during
                // a 60-second tick; while offline the link fails IsAlive and is discarded at its
                // next rent or return.
                a.UseTcpSessionCheckClear(options =>
                {
                    options.CheckClearType = CheckClearType.OnlySend;
                    options.Tick = TimeSpan.FromSeconds(60);
                    options.OnClose = async (c, t) =>
                    {
                        _log?.Warn($"Http链接已断开");
                        await c.CloseAsync("超时无数据");
                    };
                });
            });

            try
            {
                await client.SetupAsync(config).ConfigureAwait(false);
                await client.ConnectAsync(5000).ConfigureAwait(false);
            }
            catch
            {
                // A failed setup or connect closes and disposes the partly built client before
                // rethrowing, so neither counter moves.
                await CloseQuietlyAsync(client).ConfigureAwait(false);
                throw;
            }

            Interlocked.Increment(ref _aliveCount);
            var total = Interlocked.Increment(ref _totalCreated);
            _log?.SocketInfo($"HTTP连接池新建连接，存活：{AliveCount}/{_maxSize}，累计创建：{total}");
            return client;
        }

        private void Discard(HttpClient client)
        {
            if (client == null)
                return;

            // Every client that reaches Discard was counted at creation, so this decrement keeps
            // AliveCount equal to the links that are created and not yet discarded.
            Interlocked.Decrement(ref _aliveCount);
            _log?.SocketWarn($"HTTP连接池丢弃连接，存活：{AliveCount}/{_maxSize}");
            // Closing and disposing are not awaited, so Discard stays synchronous for Return and
            // Dispose; close errors are swallowed.
            _ = CloseQuietlyAsync(client);
        }

        private static async Task CloseQuietlyAsync(HttpClient client)
        {
            try
            {
                await client.CloseAsync().ConfigureAwait(false);
            }
            catch
            {
                // 关闭不影响主流程
            }
            finally
            {
                // Disposing also stops the client's reconnection and check-clear plugins, so a
                // discarded or failed link cannot reopen outside the pool.
                client.Dispose();
            }
        }

        /// <summary>
        /// Online reflects the current connection state, so a client that is reconnecting counts as
        /// dead and is dropped rather than reused.
        /// </summary>
        private static bool IsAlive(HttpClient client)
            => client != null && client.Online;

        private void ThrowIfDisposed()
        {
            if (IsDisposed)
                throw new ObjectDisposedException(nameof(HttpConnectionPool));
        }
    }
}
