/*
 * Connects a device to a SignalR hub at the configured base URL plus "/hub/client", logs the
 * device in by its key, and keeps the link alive by invoking "Heartbeat" on a timer. OpenConnect
 * builds the connection with automatic reconnect, registers the "ReceiveCommand" handler and the
 * lifecycle callbacks, starts it and launches the heartbeat loop. The loop only sends once
 * DeviceLogin has set the shared _isSendingHeartbeat flag, so the expected order is OpenConnect,
 * then DeviceLogin. Incoming commands are routed by type to abstract handlers that a subclass
 * supplies, and each result goes back through "CommandResult" with the command's ID.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SyneZo.ConnServices.Interfaces;
using SyneZo.ConnServices.Models;
using SyneZo.Core.Interfaces;
using SyneZo.Core.Models;

namespace SyneZo.ConnServices.Services.SocketServices
{
    public abstract class WebSocketDeviceService : IWebSocketDeviceService, IConnect<HttpConfig>
    {
        private HttpConfig? _httpConfig;
        /// <summary>
        /// The heartbeat loop checks this gate before each send. Login and reconnect set it, while
        /// CloseConnect and the Closed event clear it, so a connection that never logged in sends
        /// no heartbeats.
        /// </summary>
        private bool _isSendingHeartbeat = false;
        /// <summary>
        /// Token of the current heartbeat loop. A fresh source is created before each loop starts,
        /// because the loop captures whichever source is in this field at that moment.
        /// </summary>
        private CancellationTokenSource _heartbeatCts;
        /// <summary>
        /// Null before the first OpenConnect and again after CloseConnect.
        /// </summary>
        protected HubConnection _connection;
        #region 接收信息基类
        protected ILog _log;
        public bool IsConnected
        {
            get
            {
                // The field is read once, so a CloseConnect that sets it to null between the null
                // check and the State read cannot cause a null dereference.
                var conn = _connection;
                return conn != null && conn.State == HubConnectionState.Connected;
            }
        }
        // 连接服务器
        public async Task<BaseResponse> OpenConnect(HttpConfig config)
        {
            try
            {
                // 检查是否已连接，如果连接则直接返回成功
                if (_connection != null && _connection.State == HubConnectionState.Connected)
                {
                    _log?.Info("已连接服务器");
                    return new BaseResponse("已连接服务器");
                }

                // 连接服务器
                _log?.Info("正在连接服务器...");
                // This check runs after the already-connected test, so a null config still returns
                // success when a connection is already up.
                if (config == null)
                {
                    _log?.Error("连接配置不能为空");
                    throw new ArgumentNullException(nameof(config), $"连接配置不能为空");
                }
                _httpConfig = config;
                // A connection left closed or reconnecting is released first, so its handlers,
                // reconnect attempts and heartbeat do not outlive it.
                if (_connection != null)
                {
                    _heartbeatCts?.Cancel();
                    await _connection.DisposeAsync();
                }
                string universalUrl = config.HttpUrl.TrimEnd('/') + "/hub/client";
                // With automatic reconnect, a dropped link goes through Reconnecting and
                // Reconnected, and Closed fires only when the client stops trying.
                _connection = new HubConnectionBuilder().WithUrl(universalUrl).WithAutomaticReconnect().Build(); // 自动重连                

                // 绑定指令 2. 绑定指令（方法名与服务器一致）
                _connection.On<string, string, string>("ReceiveCommand", OnCommandReceived);

                // 3. 绑定连接事件
                _connection.Closed += OnConnectClosed;
                _connection.Reconnecting += OnConnectReconnecting;
                _connection.Reconnected += OnConnectReconnected;

                // 4. 建立连接
                await _connection.StartAsync();

                // 启动心跳发送
                _heartbeatCts = new CancellationTokenSource();
                // Heartbeat is async void, so this call returns at its first await and the loop
                // keeps running in the background on the token created just above.
                Heartbeat();

                return new BaseResponse("连接成功");
            }
            catch (Exception ex)
            {
                // Any failure, including StartAsync, is returned as a BaseResponse rather than
                // thrown. A connection that failed to start stays in the field and is disposed by
                // the next OpenConnect.
                _log?.Error($"连接服务器失败: {ex.Message}");
                return new BaseResponse(ex, $"连接服务器失败: {ex.Message}");
            }
        }
        // 关闭连接
        public async Task<BaseResponse> CloseConnect()
        {
            try
            {
                // Only a missing or disconnected connection returns early (the next OpenConnect
                // releases a disconnected one); one that is reconnecting is stopped and disposed.
                if (_connection == null || _connection.State == HubConnectionState.Disconnected)
                {
                    _log?.Info("未连接服务器");
                    return new BaseResponse("未连接服务器");
                }


                _log?.Info("正在关闭连接...");
                // 停止心跳
                _isSendingHeartbeat = false;
                _heartbeatCts.Cancel();

                // 等待连接完全关闭
                await _connection.StopAsync();

                // 释放连接资源
                await _connection.DisposeAsync();
                // Clearing the field makes IsConnected false and forces the next OpenConnect to
                // build a new connection.
                _connection = null;

                _log?.Info("连接关闭完成");
                return new BaseResponse("连接已关闭");
            }
            catch (Exception ex)
            {
                _log?.Error($"关闭连接异常: {ex.Message}");
                return new BaseResponse(ex, $"关闭连接异常: {ex.Message}");
            }
        }
        #endregion

        #region 抽象方法
        // 处理解锁请求
        public abstract Task<BaseResponse> ProcessUnlockRequest(List<string> unLockData);

        // 处理查询单个测试数据请求
        public abstract Task<BaseResponse> ProcessQueryTestDataRequest(string serialNumber);

        // 处理查询测试数据列表请求
        public abstract Task<BaseResponse> ProcessQueryTestDataListRequest(string queryInfoJson);

        #endregion

        #region 其他方法
        /// <summary>
        /// 接收指令回调
        /// </summary>
        /// <param name="commandId">指令唯一ID</param>
        /// <param name="commandType">指令类型</param>
        /// <param name="data">指令数据</param>
        private async Task OnCommandReceived(string commandId, string commandType, string data)
        {
            _log?.Info($"[收到指令] ID: {commandId}, 类型: {commandType}, 数据: {data}");
            BaseResponse result;
            // Dispatches on the command type string; each of the three known types awaits its
            // abstract handler.
            switch (commandType)
            {
                case "UnlockTestData":
                    // The data is parsed as a JSON string array, so "[\"A\",\"B\"]" reaches the
                    // handler as a two-item list.
                    result = await ProcessUnlockRequest(JsonConvert.DeserializeObject<List<string>>(data));
                    break;
                case "QueryTestData":
                    result = await ProcessQueryTestDataRequest(data);
                    break;
                case "QueryTestDataList":
                    result = await ProcessQueryTestDataListRequest(data);
                    break;
                default:
                    // Unknown command types return without invoking CommandResult, so the server
                    // gets no reply for them.
                    return;
            }
            // 处理结果回传服务器
            await _connection.InvokeAsync("CommandResult", commandId, result);
        }
        // 重连成功回调
        private async Task OnConnectReconnected(string? connectionId)
        {
            // Resumes heartbeats after an automatic reconnect without another login call. The loop
            // ends once it sees the state Reconnecting, so a new one starts on a fresh token; a
            // loop still waiting ends with the cancelled one.
            _isSendingHeartbeat = true;
            _heartbeatCts?.Cancel();
            _heartbeatCts = new CancellationTokenSource();
            Heartbeat();
            _log?.Info("重连成功: " + connectionId);
        }

        // 重连中回调
        private async Task OnConnectReconnecting(Exception? exception)
        {
            // Only logs. The heartbeat loop ends on its own once the state is no longer Connected,
            // and OnConnectReconnected starts a new one.
            _log?.Info("正在重连到服务器...");
        }

        // 断开连接回调
        private async Task OnConnectClosed(Exception? exception)
        {
            // Clearing the flag means a connection opened later sends no heartbeats until the
            // device logs in again.
            _isSendingHeartbeat = false;
            _log?.Warn("服务端连接已断开");
        }

        #endregion

        // 心跳
        public async void Heartbeat(int heartbeatInterval = 5000)
        {
            // The loop keeps the connection and token it started with, so CloseConnect clearing
            // the field cannot make it throw, and a restart after reconnect cancels this one.
            var connection = _connection;
            var cts = _heartbeatCts;

            // The condition is checked once per interval, so the loop exits after leaving the
            // Connected state (for example, while reconnecting) or after its own token is
            // cancelled.
            while (connection.State == HubConnectionState.Connected && !cts.IsCancellationRequested)
            {
                try
                {
                    // Cancelling the token during the wait ends the loop at once instead of after
                    // the remaining interval, which is 5000 ms by default.
                    await Task.Delay(heartbeatInterval, cts.Token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                // 仅在连接状态+标记为活跃时发送心跳
                if (_isSendingHeartbeat)
                {
                    try
                    {
                        // A failed send is only logged, and the loop carries on, so the next
                        // interval tries again.
                        await connection.InvokeAsync("Heartbeat");
                    }
                    catch (Exception ex)
                    {
                        _log?.Error($"心跳发送异常: {ex.Message}");
                    }
                }
            }
        }

        #region 业务方法
        // 登录
        public async Task<BaseResponse> DeviceLogin(DeviceInfoModel deviceInfo)
        {
            try
            {
                if (deviceInfo == null)
                    throw new Exception($"设备信息为空");
                // If OpenConnect has not run, _connection is null and the exception is returned as
                // a failure. Only the device key is sent to the hub's "Login" method, not the
                // location.
                var loginResponse = await _connection.InvokeAsync<BaseResponse<bool>>("Login", deviceInfo.DeviceKey);
                if (loginResponse.IsSuccess)
                {
                    // Enabling the flag lets the heartbeat loop started by OpenConnect begin
                    // sending on its next interval.
                    _isSendingHeartbeat = true;
                    return new BaseResponse("设备登录成功");
                }
                _log?.Error($"登录失败: {loginResponse.ResponseInfo}");
                // A refused login leaves the heartbeat flag unchanged and passes the server's
                // error detail and message into the failure response.
                return new BaseResponse(loginResponse.ResponseErrorDetail, $"设备登录失败: {loginResponse.ResponseInfo}");
            }
            catch (Exception ex)
            {
                _log?.Error($"设备登录异常: {ex.Message}", ex);
                return new BaseResponse(ex, $"设备登录异常: {ex.Message}");
            }
        }
        #endregion
    }
}
