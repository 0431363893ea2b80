/*
 * A base class for a device that keeps one framed TCP connection to a remote service. It sends
 * TcpInteractionModel messages such as login and heartbeat, and passes each incoming message, by
 * InteractionType, to abstract handlers that a subclass implements. The constructor creates the
 * TcpClient and hooks its Received and Closed events, so OpenConnect only configures and connects
 * it. FixedHeaderPackageAdapter puts an int length header on each frame, so the peer must use the
 * same framing. The usual order is OpenConnect, then DeviceLogin, then Heartbeat.
 */
using System;
using System.Threading.Tasks;
using TouchSocket.Core;
using TouchSocket.Sockets;
using SyneZo.ConnServices.Interfaces;
using SyneZo.ConnServices.Models;
using SyneZo.Core.Interfaces;
using SyneZo.Core.Models;
using SyneZo.Remote.Expand;
using SyneZo.Remote.Models;

namespace SyneZo.ConnServices.Services
{
    public abstract class TcpDeviceService : ITcpDeviceService, IConnect<TcpConfig>
    {
        private TcpClient _tcpClient;
        /// <summary>
        /// _log is never assigned here, so a subclass must set it; every call is null-safe, so an
        /// unset log only means nothing is logged.
        /// </summary>
        protected ILog _log;

        /// <summary>
        /// 设备的信息 
        /// </summary>
        public abstract SyneZo.Remote.Models.DeviceInfoModel DeviceInfo { get; }
        /// <summary>
        /// Exposes the underlying client so callers can send or inspect it directly.
        /// </summary>
        public TcpClient ConnClient=>_tcpClient;
        /// <summary>
        /// False both when there is no client and when the socket is offline.
        /// </summary>
        public bool IsConnected => _tcpClient?.Online ?? false;

        public TcpDeviceService()
        {
            _tcpClient = new TcpClient();

            // Hooked once here. OpenConnect reuses this client, so these handlers stay attached
            // across reconnects.
            this._tcpClient.Received += ClientReceived;
            this._tcpClient.Closed += ClientClosed;
        }
        private async Task ClientClosed(ITcpClient client, ClosingEventArgs e)
        {
            _log?.Warn("连接已断开:" + e.Message);
        }

        /// <summary>
        /// Async void, so it returns to the caller at its first await and loops in the background.
        /// IsConnected is checked before each send, so the loop stops within one interval after a
        /// disconnect. With the default, a heartbeat goes out about every 5 s plus send time.
        /// </summary>
        public async void Heartbeat(int heartbeatInterval = 5000)
        {
            while (IsConnected)
            {
                try
                {
                    var model = new TcpInteractionModel
                    {
                        InteractionType = "Heartbeat",
                        JsonData = Newtonsoft.Json.JsonConvert.SerializeObject(new DeviceHeartBeat
                        {
                            DeviceName = this.DeviceInfo.DeviceName,

                        })
                    };
                   // SendRequest does not throw; a failed send comes back with IsSuccess false and
                   // is logged, and the loop keeps going.
                   var result= await SendRequest(model);
                    if (!result.IsSuccess)
                    {
                        _log?.Error("心跳发送失败: " + result.ResponseErrorInfo, result.ResponseErrorDetail);
                    }
                }
                catch (Exception ex)
                {
                    _log?.Error("心跳发送异常: " + ex.Message, ex);
                }
                // The delay follows the send, so the interval runs from the end of one send to the
                // start of the next.
                await Task.Delay(heartbeatInterval);
            }

        }

        /// <summary>
        /// These handlers are called from ClientReceived, one for each InteractionType it
        /// recognises.
        /// </summary>
        public abstract Task ProcessUnlockRequest(UnlockTestDataRequest unlockRequest);
        public abstract Task ProcessLoginResponse(BaseResponse loginResponse);

        public abstract Task ProcessQueryTestDataRequest(QueryTestDataRequest queryTestDataRequest);

        public abstract Task ProcessQueryTestDataListRequest(QueryTestDataListRequest queryTestDataListRequest);
        /// <summary>
        /// 设备登录
        /// </summary>
        /// <returns></returns>
        public async Task<BaseResponse> DeviceLogin()
        {
            try
            {
                // A null DeviceInfo is thrown and caught at once, so it takes the same logged
                // error path as a send failure.
                if (DeviceInfo is null)
                {
                    throw new Exception("设备信息为空");
                }
                var model = new TcpInteractionModel
                {
                    InteractionType = "DeviceLogin",
                    JsonData = Newtonsoft.Json.JsonConvert.SerializeObject(new DeviceLoginRequest
                    {
                        DeviceInfo = this.DeviceInfo,

                    })
                };
                // Success here only means the bytes went out; the login reply arrives later
                // through ClientReceived and ProcessLoginResponse.
                return await SendRequest(model);
            }
            catch (Exception ex)
            {
                _log?.Error("设备登录异常: " + ex.Message, ex);
                return new BaseResponse(ex, "设备登录异常: " + ex.Message);
            }
        }


        /// <summary>
        /// SendRequestCreate turns the model into bytes, and the adapter adds the length header. If
        /// the client was never connected, SendAsync throws and the error comes back in the
        /// response.
        /// </summary>
        public async Task<BaseResponse> SendRequest(TcpInteractionModel msg)
        { 
            try
            {
                await _tcpClient.SendAsync(msg.SendRequestCreate());
                return new BaseResponse("发送成功");
            }
            catch (Exception ex)
            {
                return new BaseResponse(ex, "发送失败:" + ex.Message);
            }

        }

        /// <summary>
        /// Runs once for each complete frame the adapter splits out of the stream. A frame that
        /// fails to parse is logged and dropped, and an unrecognised InteractionType falls out of
        /// the switch with no action.
        /// </summary>
        private async Task ClientReceived(ITcpClient client, ReceivedDataEventArgs e)
        {
            var res = e.Memory.Span.ParseTcpMessage();
            if (!res.IsSuccess)
            {
                _log?.Error("接收消息解析失败: " + res.ResponseErrorInfo, res.ResponseErrorDetail);
                return;
            }
            _log?.Info("收到远程消息");
            var responseData = res.ResponseData;
            switch (responseData.InteractionType)
            {
                case "DeviceLogin":
                    {
                        _log?.Info("处理登录回复");
                        var loginResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<BaseResponse>(responseData.JsonData);
                        await ProcessLoginResponse(loginResponse);
                        break;
                    }
                case "UnlockTestData":
                    {
                        _log?.Info("处理解锁测试数据请求");
                        var unlockRequest = Newtonsoft.Json.JsonConvert.DeserializeObject<UnlockTestDataRequest>(responseData.JsonData);
                       await ProcessUnlockRequest(unlockRequest);
                        break;
                    }
                    case "QueryTestData":
                        {
                            _log?.Info("处理查询测试数据请求");
                            var queryTestDataRequest = Newtonsoft.Json.JsonConvert.DeserializeObject<QueryTestDataRequest>(responseData.JsonData);
                            await ProcessQueryTestDataRequest(queryTestDataRequest);
                            break;
                        }
                    case "QueryTestDataList":
                        {
                            _log?.Info("处理查询测试数据列表请求");
                            var queryTestDataListRequest = Newtonsoft.Json.JsonConvert.DeserializeObject<QueryTestDataListRequest>(responseData.JsonData);
                            await ProcessQueryTestDataListRequest(queryTestDataListRequest);
                            break;
                        }

            }
        }

        /// <summary>
        /// Extra handlers run on the same Received event as ClientReceived and see the same frames.
        /// </summary>
        public void AddReceived(ReceivedEventHandler<ITcpClient> received)
        {
            if (_tcpClient==null)
            {
                _tcpClient = new TcpClient();
            }
            this._tcpClient.Received += received;
        }

        /// <summary>
        /// Does nothing when there is no client.
        /// </summary>
        public void RemoveReceived(ReceivedEventHandler<ITcpClient> received)
        {
            if (_tcpClient != null)
            {
                this._tcpClient.Received -= received;
            }
        }

        public async Task<BaseResponse> OpenConnect(TcpConfig config)
        {
            if (IsConnected)
            {
                return new BaseResponse("已连接");
            }
            try
            {
                await _tcpClient.SetupAsync(new TouchSocketConfig()
                   .SetRemoteIPHost($"tcp://{config.Ip}:{config.Port}")
                   .SetTcpDataHandlingAdapter(() =>
                   {
                       // The factory supplies the adapter, which uses an int length header before
                       // each frame.
                       return new FixedHeaderPackageAdapter()
                       {
                           FixedHeaderType = FixedHeaderType.Int
                       };
                   })
                   .ConfigureContainer(register =>
                   {
                       // This console logger serves TouchSocket's internal logging and is separate
                       // from _log.
                       register.AddConsoleLogger();
                   }));
                // Waits up to 5000 ms; a failure is returned in the response, not thrown.
                await this._tcpClient.ConnectAsync(5000);
                return new BaseResponse("连接成功");
            }
            catch (Exception ex)
            {
                return new BaseResponse(ex, "连接失败 " + ex.Message);
            }
        }

        /// <summary>
        /// An offline client returns "not connected" without calling CloseAsync.
        /// </summary>
        public async Task<BaseResponse> CloseConnect()
        {
            if (!IsConnected)
            {
                return new BaseResponse("未连接");
            }
            try
            {
                await _tcpClient.CloseAsync();
                return new BaseResponse("关闭成功");
            }
            catch (Exception ex)
            {
                return new BaseResponse(ex, "关闭异常 " + ex.Message);
            }
        }
    }
}
