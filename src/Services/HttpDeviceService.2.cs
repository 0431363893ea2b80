/*
 * Talks to a MES web API through one TouchSocket HTTP client. OpenConnect builds and connects that
 * client, with plugins for reconnecting and for closing idle sessions. Four request methods then
 * send a GET or a JSON POST to fixed paths on the same host. Each request checks IsConnected and
 * its argument, builds the request with the Host header taken from the client, waits at most
 * _responseTimeout ms, logs the raw body, and maps MesApiResponse.Success onto a BaseResponse. No
 * exception leaves these methods: each one comes back inside a BaseResponse. OpenConnect must run
 * first, because it creates the client and sets the timeout.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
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
        /// May stay null when the parameterless constructor is used and LogSer is never set; every
        /// use goes through ?. so nothing is logged then.
        /// </summary>
        private ISocketLog _log;
        private HttpClient _httpClient;
        /// <summary>
        /// Milliseconds each request may wait before its token cancels. It is 20000 until
        /// OpenConnect replaces it with config.ResponseTimeout.
        /// </summary>
        private int _responseTimeout = 20000;
        /// <summary>
        /// Only tests whether OpenConnect has created a client object; it does not read the socket
        /// state.
        /// </summary>
        public bool IsConnected => _httpClient != null;

        /// <summary>
        /// Write-only, so a log can be injected after construction with the parameterless
        /// constructor.
        /// </summary>
        public ISocketLog LogSer { set => _log = value; }

        public HttpDeviceService()
        {
        }

        public HttpDeviceService(ISocketLog log)
        {
            _log = log;
        }

        /// <summary>
        /// With no client yet, returns a plain "not connected" response. Otherwise it closes the
        /// socket but keeps the client object, which a later OpenConnect disposes.
        /// </summary>
        public async Task<BaseResponse> CloseConnect()
        {
            if (_httpClient is null)
            {
                return new BaseResponse("未连接");
            }
            try
            {
                await _httpClient.CloseAsync();
                return new BaseResponse("关闭成功");
            }
            catch (Exception ex)
            {
                // A failure while closing is returned inside the response instead of being thrown.
                return new BaseResponse(ex, "关闭异常 " + ex.Message);
            }
        }

        public async Task<BaseResponse> OpenConnect(HttpConfig config)
        {
            try
            {
                // Any earlier client is disposed first, so calling OpenConnect again leaves no old
                // socket or reconnection plugin running.
                _httpClient?.Dispose();
                // Assigned before setup, so the plugin callbacks and all later requests share this
                // instance; if setup or connect throws below, it stays assigned.
                _httpClient = new HttpClient();
                // Read by every request method to size its CancellationTokenSource.
                _responseTimeout = config.ResponseTimeout;


                // config.HttpUrl becomes the remote host; each request later copies its Host part
                // into the Host header.
                await _httpClient.SetupAsync(new TouchSocketConfig()
                    .SetRemoteIPHost(config.HttpUrl)
                    .ConfigurePlugins(a =>
                    {
                        // Logs the close, then calls InvokeNext so plugins registered after this
                        // one still receive the event.
                        a.AddTcpClosedPlugin(async (c, e) =>
                        {
                            _log?.Warn("Http客户端断开连接");
                            await e.InvokeNext();
                        });

                        // Checks the connection every second and reconnects; OnFailed receives the
                        // attempt count n, e.g. the third failed try logs 3.
                        a.UseReconnection<HttpClient>(options =>
                        {
                            options.PollingInterval = TimeSpan.FromSeconds(1);
                            options.OnFailed = async (c, n, e) =>
                            {
                                _log?.Warn($"Http连接第{n}次失败，正在重连...");
                            };
                        });

                        // Closes a session that has received nothing for one 60 s Tick, logging
                        // first and passing a "no data" reason to CloseAsync.
                        a.UseTcpSessionCheckClear(options =>
                        {
                            options.CheckClearType = CheckClearType.Receive;

                            options.Tick = TimeSpan.FromSeconds(60);
                            options.OnClose = async (ITcpSession c, CheckClearType t) =>
                            {
                                _log?.Warn("Http链接已断开");
                                 await c.CloseAsync("超时无数据");
                            };
                        });
                    }));

                // Waits up to 5000 ms for the TCP connect; a timeout or refusal throws into the
                // catch below.
                await _httpClient.ConnectAsync(5000);
                return new BaseResponse("连接成功");
            }
            catch (Exception ex)
            {
                // The failure is both logged and returned, so callers that ignore the response
                // still leave a trace.
                _log?.Error("Http连接异常: " + ex.Message, ex);
                return new BaseResponse(ex, "Http连接异常: " + ex.Message);
            }
        }

        /// <summary>
        /// GETs the entry list for a workplace, with T as the element type of the Data list. The
        /// name is escaped into the query, e.g. "A 1" becomes workplaceName=A%201.
        /// </summary>
        public async Task<BaseResponse<List<T>>> SelectWorkPlaceentrylist<T>(string workPlaceentryName)
        {
            try
            {
                // Connection is checked before the name, so a null or empty name with no client
                // reports the connection error; neither case sends a request.
                if (!this.IsConnected)
                {
                    return new BaseResponse<List<T>>(null, new Exception("Mes未成功连接"));
                }
                if (string.IsNullOrEmpty(workPlaceentryName))
                {
                    return new BaseResponse<List<T>>(null, new Exception("工站名称不能为空"));
                }
                // The Host header comes from the connected client's remote host, so the path here
                // is relative to config.HttpUrl.
                var req = new HttpRequest()
                    .InitHeaders()
                    .SetUrl($"/equality.mes.otweb/v1.0/workplace/initworkplaceentrylist?workplaceName={Uri.EscapeDataString(workPlaceentryName)}")
                    .SetHost(_httpClient.RemoteIPHost.Host)
                    .AsGet();

                // The source cancels its token after _responseTimeout ms, so a slow server makes
                // RequestAsync throw into the outer catch. The using disposes the timer.
                using (var cts = new System.Threading.CancellationTokenSource(_responseTimeout))
                {
                    // The response object is disposed only after its body has been read inside
                    // this block.
                    using (var responseResult = await _httpClient.RequestAsync(req, cts.Token))
                    {
                        // 处理响应
                        var responseStr = await responseResult.Response.GetBodyAsync();
                        // The raw body is logged before parsing, so the text is kept even when
                        // deserialization fails.
                        this._log?.SocketInfo("查询工站工单响应：" + responseStr);
                        // Text that is not JSON throws into the catch. An empty body yields null,
                        // and reading Success then throws into the same catch.
                        var response = Newtonsoft.Json.JsonConvert.DeserializeObject<MesApiResponse<List<T>>>(responseStr);
                        if (response.Success)
                        {
                            // Data is passed through as received and may be null when the reply
                            // carries none.
                            return new BaseResponse<List<T>>(response.Data, "查询成功");
                        }
                        else
                        {
                            // The server's Message is appended to the error text, and the data
                            // stays null.
                            return new BaseResponse<List<T>>(null, new Exception("查询工单失败：" + response.Message));
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception, timeouts included, becomes a failed response with null data.
                return new BaseResponse<List<T>>(null, ex, "查询异常: " + ex.Message);
            }
        }


        /// <summary>
        /// POSTs the serialized model to the barcode-verify path; only Success and Message are read
        /// from the reply.
        /// </summary>
        public async Task<BaseResponse> SerialNumberVerify(SerialNumberVerifyModel model)
        {
            try
            {
                if (!this.IsConnected)
                {
                    return new BaseResponse(new Exception("Mes未成功连接"));
                }
                if (model is null)
                {
                    return new BaseResponse(new System.Exception("校验数据不能为空"));
                }
                // Serialized with default Newtonsoft settings, so the JSON field names follow the
                // model's properties.
                string modelStr = Newtonsoft.Json.JsonConvert.SerializeObject(model);
                // The body is UTF-8 with content type application/json; the Host header is set as
                // in the GET request.
                var req = new HttpRequest()
                    .SetContent(new StringHttpContent(modelStr, System.Text.Encoding.UTF8, "application/json"))
                    .InitHeaders()
                    .SetUrl($"/equality.mes.otweb/v1.0/report/barcodeverifymachine")
                    .SetHost(_httpClient.RemoteIPHost.Host)
                    .AsPost();

                // Uses the same timeout rule as the other requests.
                using (var cts = new System.Threading.CancellationTokenSource(_responseTimeout))
                {
                    using (var responseResult = await _httpClient.RequestAsync(req, cts.Token))
                    {
                        // 处理响应
                        var responseStr = await responseResult.Response.GetBodyAsync();
                        this._log?.SocketInfo("校验条码响应：" + responseStr);
                        // The non-generic MesApiResponse is used because no data is read back.
                        var response = Newtonsoft.Json.JsonConvert.DeserializeObject<MesApiResponse>(responseStr);
                        if (response.Success)
                        {
                            return new BaseResponse("校验成功" );
                        }
                        else
                        {
                            return new BaseResponse(new Exception("校验条码失败：" + response.Message));
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                return new BaseResponse(ex, "校验条码异常: " + ex.Message);
            }

        }

        /// <summary>
        /// Same pattern as SerialNumberVerify, posting the report model to the single-entry report
        /// path.
        /// </summary>
        public async Task<BaseResponse> SerialNumberReport(ReportWorkModel model)
        {
            try
            {
                if (!this.IsConnected)
                {
                    return new BaseResponse(new Exception("Mes未成功连接"));
                }
                if (model is null)
                {
                    return new BaseResponse(new System.Exception("报工数据不能为空"));
                }
                string modelStr = Newtonsoft.Json.JsonConvert.SerializeObject(model);
                var req = new HttpRequest()
                    .SetContent(new StringHttpContent(modelStr, System.Text.Encoding.UTF8, "application/json"))
                    .InitHeaders()
                    .SetUrl($"/equality.mes.otweb/v1.0/report/singleentryreportmachine")
                    .SetHost(_httpClient.RemoteIPHost.Host)
                    .AsPost();

                using (var cts = new System.Threading.CancellationTokenSource(_responseTimeout))
                {
                    using (var responseResult = await _httpClient.RequestAsync(req, cts.Token))
                    {
                        // 处理响应
                        var responseStr = await responseResult.Response.GetBodyAsync();
                        this._log?.SocketInfo("条码报工响应：" + responseStr);
                        var response = Newtonsoft.Json.JsonConvert.DeserializeObject<MesApiResponse>(responseStr);
                        if (response.Success)
                        {
                            return new BaseResponse("条码报工成功");
                        }
                        else
                        {
                            return new BaseResponse(new Exception("条码报工失败：" + response.Message));
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                return new BaseResponse(ex, "条码报工异常: " + ex.Message);
            }
        }


        /// <summary>
        /// Same pattern again, posting the test data model to the bind path, with its own log and
        /// error texts.
        /// </summary>
        public async Task<BaseResponse> TestDataUplaod(TestDataModel model)
        {
            try
            {
                if (!this.IsConnected)
                {
                    return new BaseResponse(new Exception("Mes未成功连接"));
                }
                if (model is null)
                {
                    return new BaseResponse(new System.Exception("测试数据不能为空"));
                }
                string modelStr = Newtonsoft.Json.JsonConvert.SerializeObject(model);
                var req = new HttpRequest()
                    .SetContent(new StringHttpContent(modelStr, System.Text.Encoding.UTF8, "application/json"))
                    .InitHeaders()
                    .SetUrl($"/equality.mes.otweb/v1.0/bindwo/bindworkplacewosmachine")
                    .SetHost(_httpClient.RemoteIPHost.Host)
                    .AsPost();

                using (var cts = new System.Threading.CancellationTokenSource(_responseTimeout))
                {
                    using (var responseResult = await _httpClient.RequestAsync(req, cts.Token))
                    {
                        // 处理响应
                        var responseStr = await responseResult.Response.GetBodyAsync();
                        this._log?.SocketInfo("测试数据上传响应：" + responseStr);
                        var response = Newtonsoft.Json.JsonConvert.DeserializeObject<MesApiResponse>(responseStr);
                        if (response.Success)
                        {
                            return new BaseResponse("测试数据上传成功");
                        }
                        else
                        {
                            return new BaseResponse(new Exception("测试数据上传失败：" + response.Message));
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are returned with a test-data upload prefix, as in the other methods.
                return new BaseResponse(ex, "测试数据上传异常: " + ex.Message);
            }
        }
    }
}
