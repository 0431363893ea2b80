/*
 * Exposes several MES endpoints over an HttpConnectionPool that OpenConnect creates and
 * CloseConnect disposes, with one semaphore serializing the two. Each endpoint builds its request
 * in a factory lambda and hands it to RequestWithPoolAsync. That method rents a link, sends the
 * request under the response timeout, reads the body and retries once after a short delay when
 * anything fails. The body is then deserialized as a MES JSON envelope, and its Success flag
 * decides the returned BaseResponse. Any call made before a successful OpenConnect returns a
 * not-connected error without touching the network.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TouchSocket.Core;
using TouchSocket.Http;
using TouchSocket.Sockets;
using SyneZo.ConnServices.Interfaces;
using SyneZo.ConnServices.Models;
using SyneZo.Core.Interfaces;
using SyneZo.Core.Models;

namespace SyneZo.ConnServices.Services
{
    public class HttpDeviceService : IHttpDeviceService, IConnect<HttpConfig>
    {
        /// <summary>
        /// True from a successful OpenConnect until CloseConnect; it is read without the lifecycle
        /// lock, so it is only a snapshot.
        /// </summary>
        public bool IsConnected => _pool != null && !_pool.IsDisposed;
        private ISocketLog _log;

        public ISocketLog LogSer
        {
            // Write-only; a logger set after OpenConnect is used by this service, while the
            // existing pool keeps the logger it was built with.
            set => _log = value;
        }

        /// <summary>同一次请求的最大尝试次数（2 即失败后再试 1 次）</summary>
        private const int MaxAttempts = 2;

        /// <summary>两次尝试之间的重试间隔</summary>
        private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(200);

        private HttpConnectionPool _pool;
        /// <summary>
        /// Milliseconds, since it is passed to CancellationTokenSource; the 20000 default (20 s) is
        /// replaced by config.ResponseTimeout only when OpenConnect succeeds.
        /// </summary>
        private int _responseTimeout = 20000;

        /// <summary>串行化建池/释放，避免并发 Open/Close 竞态（泄漏/脏读）</summary>
        private readonly SemaphoreSlim _lifecycleGate = new SemaphoreSlim(1, 1);

        public HttpDeviceService() { }

        public HttpDeviceService(ISocketLog log)
        {
            _log = log;
        }

        public async Task<BaseResponse> CloseConnect()
        {
            await _lifecycleGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // The field is cleared before disposal so requests starting afterwards see no
                // pool; requests already holding the old pool fail in RentAsync with
                // ObjectDisposedException, which their loop turns into an error result.
                var pool = _pool;
                if (pool == null)
                    return new BaseResponse("未连接");
                _pool = null;
                pool.Dispose();
                return new BaseResponse("关闭成功");
            }
            catch (Exception ex)
            {
                return new BaseResponse(ex, $"关闭异常 {ex.Message}");
            }
            finally
            {
                _lifecycleGate.Release();
            }
        }

        public async Task<BaseResponse> OpenConnect(HttpConfig config)
        {
            // Bad input is reported through the BaseResponse instead of an exception, like every
            // other failure path in this class.
            if (config == null)
                return new BaseResponse(new Exception("连接配置不能为空"), "");

            // 尽早短路：已连接直接返回，避免无谓等待锁
            if (IsConnected)
                return new BaseResponse("已连接");

            await _lifecycleGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // 双检锁：等锁期间可能已被其他线程建好
                if (IsConnected)
                    return new BaseResponse("已连接");

                // A new pool is built only when none is connected, so an existing pool is never
                // replaced or leaked here.
                var pool = new HttpConnectionPool(config, _log);
                try
                {
                    // 建池即建首条链路并测通，避免把不可用的池交给后续请求
                    var probe = await pool.RentAsync().ConfigureAwait(false);
                    // Return still checks Online, so a probe that dropped in the meantime is
                    // discarded and the pool starts with no links; later requests then create them
                    // on demand.
                    pool.Return(probe, healthy: true);
                }
                catch (Exception ex)
                {
                    // The pool was never published, so after a failed open _pool stays null,
                    // IsConnected stays false and the previous timeout is kept.
                    pool.Dispose();
                    _log?.Error($"Http连接异常: {ex.Message}", ex);
                    return new BaseResponse(ex, $"Http连接异常: {ex.Message}");
                }

                // Set before the pool is published so the first request after a successful open
                // already uses the new timeout.
                _responseTimeout = config.ResponseTimeout;
                _pool = pool;
                _log?.SocketInfo($"HTTP连接池初始化完成，最大连接数：{pool.MaxPoolSize}");
                return new BaseResponse("连接成功");
            }
            finally
            {
                _lifecycleGate.Release();
            }
        }

        public async Task<BaseResponse<List<T>>> SelectWorkPlaceentrylist<T>(string workPlaceentryName)
        {
            // A null or empty name returns an error before any request is sent.
            if (string.IsNullOrEmpty(workPlaceentryName))
                return new BaseResponse<List<T>>(null, new Exception("工站名称不能为空"));

            var raw = await RequestWithPoolAsync(client =>
            {
                var request = new TouchSocket.Http.HttpRequest();
                // The name goes through Uri.EscapeDataString, so a space becomes %20 and an
                // ampersand %26 and cannot split the query; the Host header comes from the rented
                // client, so the factory runs again on each attempt.
                request.InitHeaders()
                    .SetUrl($"/equality.mes.otweb/v1.0/workplace/initworkplaceentrylist?workplaceName={Uri.EscapeDataString(workPlaceentryName)}")
                    .SetHost(client.RemoteIPHost.Host)
                    .AsGet();
                return request;
            }, "查询工站工单").ConfigureAwait(false);

            // Transport failures keep the error detail and message from RequestWithPoolAsync
            // unchanged.
            if (!raw.IsSuccess)
                return new BaseResponse<List<T>>(null, raw.ResponseErrorDetail, raw.ResponseInfo);

            try
            {
                var response = JsonConvert.DeserializeObject<MesApiResponse<List<T>>>(raw.ResponseData);
                // A body of null deserializes to a null envelope and lands in the failure branch
                // with an empty server message.
                if (response != null && response.Success)
                    return new BaseResponse<List<T>>(response.Data, "查询成功");
                return new BaseResponse<List<T>>(null,
                    new Exception($"查询工单失败：{response?.Message}"));
            }
            catch (Exception ex)
            {
                return new BaseResponse<List<T>>(null, ex, $"查询工单异常: {ex.Message}");
            }
        }

        public async Task<BaseResponse> SerialNumberVerify(SerialNumberVerifyModel model)
        {
            if (model == null)
                return new BaseResponse(new Exception("校验数据不能为空"), "");

            // Serialized once outside the factory, so both attempts send the same JSON text.
            var requestJson = JsonConvert.SerializeObject(model);
            var raw = await RequestWithPoolAsync(client =>
            {
                var request = new TouchSocket.Http.HttpRequest();
                request.SetContent(new StringHttpContent(requestJson, Encoding.UTF8, "application/json"))
                    .InitHeaders()
                    .SetUrl("/equality.mes.otweb/v1.0/report/barcodeverifymachine")
                    .SetHost(client.RemoteIPHost.Host)
                    .AsPost();
                return request;
            }, "校验条码").ConfigureAwait(false);

            // Only the envelope's Success flag and Message are used; any data in the body is
            // ignored.
            return ParseSimpleResult(raw, "校验成功", "校验条码失败");
        }

        public async Task<BaseResponse> SerialNumberReport(ReportWorkModel model)
        {
            if (model == null)
                return new BaseResponse(new Exception("报工数据不能为空"), "");

            var requestJson = JsonConvert.SerializeObject(model);
            var raw = await RequestWithPoolAsync(client =>
            {
                var request = new TouchSocket.Http.HttpRequest();
                request.SetContent(new StringHttpContent(requestJson, Encoding.UTF8, "application/json"))
                    .InitHeaders()
                    .SetUrl("/equality.mes.otweb/v1.0/report/singleentryreportmachine")
                    .SetHost(client.RemoteIPHost.Host)
                    .AsPost();
                return request;
            }, "条码报工").ConfigureAwait(false);

            return ParseSimpleResult(raw, "条码报工成功", "条码报工失败");
        }

        public async Task<BaseResponse> TestDataUplaod(TestDataModel model)
        {
            if (model == null)
                return new BaseResponse(new Exception("测试数据不能为空"), "");

            var requestJson = JsonConvert.SerializeObject(model);
            var raw = await RequestWithPoolAsync(client =>
            {
                var request = new TouchSocket.Http.HttpRequest();
                request.SetContent(new StringHttpContent(requestJson, Encoding.UTF8, "application/json"))
                    .InitHeaders()
                    .SetUrl("/equality.mes.otweb/v1.0/bindwo/bindworkplacewosmachine")
                    .SetHost(client.RemoteIPHost.Host)
                    .AsPost();
                return request;
            }, "测试数据上传").ConfigureAwait(false);

            return ParseSimpleResult(raw, "测试数据上传成功", "测试数据上传失败");
        }

        /// <summary>
        /// 从连接池租借一条链路执行一次 HTTP 请求，整次请求受响应超时约束，并读取响应体。
        ///
        /// 失败时归还（或丢弃）链路，短暂等待后重新租借再试，最多 <see cref="MaxAttempts"/> 次。
        /// 每次尝试都用新的 HttpRequest。
        /// </summary>
        private async Task<BaseResponse<string>> RequestWithPoolAsync(
            Func<HttpClient, TouchSocket.Http.HttpRequest> requestFactory,
            string actionName)
        {
            // Local copy so a concurrent CloseConnect cannot change which pool this call rents
            // from and returns to.
            var pool = _pool;
            if (pool == null || pool.IsDisposed)
                return new BaseResponse<string>(null, new Exception("Mes未成功连接"));

            Exception lastError = null;
            for (var attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                HttpClient client = null;
                // Stays false unless the body was fully read, so a throwing factory, a timeout or
                // a read error sends the link back as unhealthy and it is discarded.
                var healthy = false;
                try
                {
                    // Waiting here for a free permit is not bounded by _responseTimeout.
                    client = await pool.RentAsync().ConfigureAwait(false);
                    var httpRequest = requestFactory(client);
                    // The token goes only to RequestAsync; GetBodyAsync runs inside the same using
                    // block but receives no token.
                    using (var cts = new CancellationTokenSource(_responseTimeout))
                    using (var responseResult = await client.RequestAsync(httpRequest, cts.Token).ConfigureAwait(false))
                    {
                        var body = await responseResult.Response.GetBodyAsync().ConfigureAwait(false);
                        // 到这里说明响应已读完，链路健康可放回池中复用
                        healthy = true;
                        _log?.SocketInfo($"{actionName}响应：{body}");
                        return new BaseResponse<string>(body, $"{actionName}完成");
                    }
                }
                catch (Exception ex)
                {
                    // Only the latest exception is kept, so a failure from the first attempt is
                    // replaced by the second's.
                    lastError = ex;
                }
                finally
                {
                    // Return 内部判 IsAlive：崩溃链路会被自动丢弃
                    if (client != null)
                        pool.Return(client, healthy);
                }

                // With MaxAttempts 2, attempt 1 fails, logs and sleeps 200 ms, then attempt 2
                // runs; if it also fails the loop ends with no further delay.
                if (attempt >= MaxAttempts)
                    break;

                _log?.SocketWarn($"{actionName}第{attempt}次失败，准备重试: {lastError?.Message}");
                // 短暂退避应对临时瞬断/网络抖动，再租新链路
                await Task.Delay(RetryDelay).ConfigureAwait(false);
            }

            // The final log and result both carry the last attempt's exception message.
            _log?.SocketError($"{actionName}异常: {lastError?.Message}", lastError);
            return new BaseResponse<string>(null, lastError ?? new Exception($"{actionName}失败"),
                $"{actionName}异常: {lastError?.Message}");
        }

        /// <summary>
        /// Turns a raw body into a plain BaseResponse: transport errors pass through, Success true
        /// gives successMessage, Success false or a null envelope gives failPrefix plus the server
        /// message, and malformed JSON gives a parse error.
        /// </summary>
        private BaseResponse ParseSimpleResult(BaseResponse<string> raw, string successMessage, string failPrefix)
        {
            if (!raw.IsSuccess)
                return new BaseResponse(raw.ResponseErrorDetail, raw.ResponseInfo);

            try
            {
                var response = JsonConvert.DeserializeObject<MesApiResponse>(raw.ResponseData);
                if (response != null && response.Success)
                    return new BaseResponse(successMessage);
                return new BaseResponse(new Exception($"{failPrefix}：{response?.Message}"), "");
            }
            catch (Exception ex)
            {
                return new BaseResponse(ex, $"{failPrefix}：响应解析异常 {ex.Message}");
            }
        }
    }
}
