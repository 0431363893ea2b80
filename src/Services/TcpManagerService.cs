/*
 * Owns one TouchSocket TCP client and uses it both to send device queries and to decode the
 * device's replies. Each outgoing request is a TcpInteractionModel envelope whose type says what
 * is asked and whose JsonData holds the serialized request. Incoming bytes go through
 * ClientReceived, which parses the frame, picks a response type from the envelope's type and hands
 * the result to an abstract Process method that a subclass implements. OpenConnect must run before
 * sends can reach the device, and it is where ClientReceived is attached to the client.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TouchSocket.Core;
using TouchSocket.Sockets;
using SyneZo.ConnServices.Interfaces;
using SyneZo.ConnServices.Models;
using SyneZo.Core.Models;
using SyneZo.Remote.Enums;
using SyneZo.Remote.Expand;
using SyneZo.Remote.Models;

namespace SyneZo.ConnServices.Services
{
    /// <summary>
    /// Subclasses supply only the five reply handlers, while this class keeps the transport, the
    /// framing and the decoding.
    /// </summary>
    public abstract class TcpManagerService : ITcpManagerService
    {
        #region 变量
        /// <summary>
        /// The one client shared by sending, receiving, opening and closing; it is created here and
        /// only re-created in AddReceived or OpenConnect if it has become null.
        /// </summary>
        TouchSocket.Sockets.TcpClient _tcpClient = new TcpClient();

        #endregion

        #region 属性

        /// <summary>
        /// 连接成功状态
        /// </summary>
        public bool IsConnected => _tcpClient?.Online ?? false;

        #endregion
        #region 抽象方法

        /// <summary>
        /// Called from ClientReceived after the payload has been deserialized; the subclass decides
        /// what a reply means.
        /// </summary>
        public abstract Task ProcessUnlockResponse(UnlockTestDataResponse unlockResponse);
        public abstract Task ProcessQueryTestDataResponse(QueryTestDataResponse queryResponse);
        public abstract Task ProcessQueryDeviceInfoResponse(List<DeviceStatusModel> queryResponse);
        public abstract Task ProcessQueryTestDataListResponse(QueryTestDataListResponse queryResponse);
        public abstract Task ProcessErrorMessageResponse(ErrResponse errorResponse);

        #endregion

        

        #region 发送消息
        /// <summary>
        /// 发送查询设备信息请求
        /// </summary>
        /// <returns></returns>
        public async Task<BaseResponse> SendQueryDeviceInfoRequest()
        {
            // Device info queries carry no JsonData, so the envelope's type alone tells the device
            // what is wanted.
            TcpInteractionModel tcpInteractionModel = new TcpInteractionModel
            {
                InteractionType = TcpInteractionTypes.QueryDeviceInfo
            };
            return await SendRequest(tcpInteractionModel);

        }

        /// <summary>
        /// 发送解锁请求
        /// </summary>
        /// <param name="deviceName"></param>
        /// <param name="serialNumberList"></param>
        /// <returns></returns>
        public async Task<BaseResponse> SendUnlockRequest(List<string> serialNumberList, string deviceName)
        {
            UnlockTestDataRequest unlockTestDataRequest = new()
            {
                DeviceName = deviceName,
                SerialNumberList = serialNumberList,
            };

            // The request object is serialized into JsonData, and the envelope's type tells the
            // receiver which shape to expect when it deserializes it.
            TcpInteractionModel tcpInteractionModel = new TcpInteractionModel
            {
                InteractionType = TcpInteractionTypes.Unlock,
                JsonData = JsonConvert.SerializeObject(unlockTestDataRequest)
            };
            return await SendRequest(tcpInteractionModel);

        }

        /// <summary>
        /// 发送查询一条请求
        /// </summary>
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        public async Task<BaseResponse> SendQueryTestDataRequest(string serialNumber, string deviceName)
        {
            QueryTestDataRequest queryTestDataRequest = new()
            {
                DeviceName = deviceName,
                SerialNumber = serialNumber,

            };
            TcpInteractionModel tcpInteractionModel = new TcpInteractionModel
            {
                InteractionType = TcpInteractionTypes.QueryTestData,
                JsonData = JsonConvert.SerializeObject(queryTestDataRequest)
            };

            return await SendRequest(tcpInteractionModel);
        }

        /// <summary>
        /// 发送查询一条请求
        /// </summary>
        /// <param name="queryInfoJson"></param>
        /// <returns></returns>
        public async Task<BaseResponse> SendQueryTestDataListRequest(string queryInfoJson, string deviceName)
        {
            QueryTestDataListRequest queryTestDataListRequest = new()
            {
                DeviceName = deviceName,
                QueryInfoJson = queryInfoJson,
            };
            // queryInfoJson is already JSON text, so it ends up as an escaped string field inside
            // the serialized request rather than as nested objects.
            TcpInteractionModel tcpInteractionModel = new TcpInteractionModel
            {
                InteractionType = TcpInteractionTypes.QueryTestDataList,
                JsonData = JsonConvert.SerializeObject(queryTestDataListRequest)
            };

            return await SendRequest(tcpInteractionModel);
        }



        /// <summary>
        /// A successful result means only that the bytes were sent, because the device's reply
        /// arrives separately through ClientReceived. Exceptions from framing or SendAsync are
        /// caught and returned as a failed BaseResponse carrying the message.
        /// </summary>
        private async Task<BaseResponse> SendRequest(TcpInteractionModel msg)
        {
            try
            {
                await _tcpClient.SendAsync(msg.SendRequestCreate());

                return new BaseResponse("发送成功");
            }
            catch (Exception ex)
            {
                return new BaseResponse(ex, "发送失败:"+ex.Message);
            }
        }

        #endregion

        #region 接收消息

        /// <summary>
        /// 接收消息
        /// </summary>
        /// <param name="client"></param>
        /// <param name="e"></param>
        /// <returns></returns>
        private async Task ClientReceived(ITcpClient client, ReceivedDataEventArgs e)
        {
            // Frames that fail to parse are dropped without calling any handler.
            var msg = e.ByteBlock.Span.ParseTcpMessage();
            if (!msg.IsSuccess)
            {
                return;
            }
            var model = msg.ResponseData;
            // Each interaction type maps to exactly one response type, and a type not listed here
            // is ignored. Exceptions thrown during deserialization or by a handler are not caught
            // in this method.
            if (model.InteractionType == TcpInteractionTypes.QueryTestData)
            {
                var response = JsonConvert.DeserializeObject<QueryTestDataResponse>(model.JsonData);
                await ProcessQueryTestDataResponse(response);
            }
            else if (model.InteractionType == TcpInteractionTypes.Unlock)
            {
                var response = JsonConvert.DeserializeObject<UnlockTestDataResponse>(model.JsonData);
                await ProcessUnlockResponse(response);
            }
            else if (model.InteractionType == TcpInteractionTypes.QueryDeviceInfo)
            {
                // The device info reply is a bare JSON array of device statuses, not a wrapper
                // object.
                var response = JsonConvert.DeserializeObject<List<DeviceStatusModel>>(model.JsonData);
                await ProcessQueryDeviceInfoResponse(response);
            }
            else if (model.InteractionType == TcpInteractionTypes.QueryTestDataList)
            {
                var response = JsonConvert.DeserializeObject<QueryTestDataListResponse>(model.JsonData);
                await ProcessQueryTestDataListResponse(response);
            }
            else if (model.InteractionType == TcpInteractionTypes.ErrorMessage)
            {
                var response = JsonConvert.DeserializeObject<ErrResponse>(model.JsonData);
                await ProcessErrorMessageResponse(response);
            }
        }

        /// <summary>
        /// Handlers added here run on the same Received event as ClientReceived. Under normal event
        /// rules, adding the same delegate twice subscribes it twice.
        /// </summary>
        public void AddReceived(ReceivedEventHandler<ITcpClient> received)
        {
            if (_tcpClient == null)
            {
                _tcpClient = new TouchSocket.Sockets.TcpClient();
            }
            _tcpClient.Received += received;
        }

        /// <summary>
        /// Removes one subscription of the delegate, and does nothing if the client is null.
        /// </summary>
        public void RemoveReceived(ReceivedEventHandler<ITcpClient> received)
        {
            if (_tcpClient != null)
            {
                _tcpClient.Received -= received;
            }
        }

        #endregion

        #region 连接与关闭连接


        /// <summary>
        /// 打开连接
        /// </summary>
        public async Task<BaseResponse> OpenConnect(TcpConfig config)
        {
            // An already online client returns early, so a different config has no effect until
            // CloseConnect has run.
            if (IsConnected)
            {
                return new BaseResponse("已连接");
            }
            if (_tcpClient == null)
            {
                _tcpClient = new TouchSocket.Sockets.TcpClient();
            }
            // Removing before adding keeps exactly one ClientReceived subscription when
            // OpenConnect is called again after a disconnect, since removing an unsubscribed
            // delegate is a no-op.
            _tcpClient.Received -= ClientReceived;
            _tcpClient.Received += ClientReceived;
            try
            {
                await _tcpClient.SetupAsync(new TouchSocketConfig()
                  .SetRemoteIPHost($"tcp://{config.Ip}:{config.Port}")
                  .ConfigureContainer(a =>
                  {
                      a.AddConsoleLogger(LogLevel.Debug);
                  }));
                // Waits up to 5000 ms for the connection; a timeout or refusal ends in the catch
                // and comes back as a failed BaseResponse.
                await _tcpClient.ConnectAsync(5000);
                return new BaseResponse("连接成功");
            }
            catch (Exception ex)
            {
                return new BaseResponse(ex, $"连接失败 {ex.Message}");
            }
        }



        /// <summary>
        /// 关闭连接
        /// </summary>
        public async Task<BaseResponse> CloseConnect()
        {
            // When the client is not online, this returns a "not connected" response without
            // touching the client.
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
                return new BaseResponse(ex, $"关闭异常 {ex.Message}");
            }
        }
        #endregion

    }
}
