using System.Collections.Generic;
using System.Threading.Tasks;
using TouchSocket.Sockets;
using SyneZo.ConnServices.Models;
using SyneZo.Core.Models;
using SyneZo.Remote.Models;

namespace SyneZo.ConnServices.Interfaces
{
    /// <summary>
    /// TCP管理器接口
    /// </summary>
    public interface ITcpManagerService : IConnect<TcpConfig>
    {
        /// <summary>
        /// 添加消息接收
        /// </summary>
        /// <param name="received"></param>
        void AddReceived(ReceivedEventHandler<ITcpClient> received);
        /// <summary>
        /// 移除消息接收
        /// </summary>
        /// <param name="received"></param>
        void RemoveReceived(ReceivedEventHandler<ITcpClient> received);
        /// <summary>
        /// 发送查询设备信息请求
        /// </summary>
        /// <returns></returns>
        Task<BaseResponse> SendQueryDeviceInfoRequest();

        /// <summary>
        /// 发送解锁请求
        /// </summary>
        /// <param name="serialNumberList">序列号列表</param>
        /// <param name="deviceName">设备型号</param>
        /// <returns></returns>
        Task<BaseResponse> SendUnlockRequest(List<string> serialNumberList, string deviceName);

        /// <summary>
        /// 发送查询一条请求
        /// </summary>
        /// <param name="serialNumber">序列号</param>
        /// <param name="deviceName">设备型号</param>
        /// <returns></returns>
        Task<BaseResponse> SendQueryTestDataRequest(string serialNumber, string deviceName);
        /// <summary>
        /// 发送查询一条请求
        /// </summary>
        /// <param name="queryInfoJson">json查询</param>
        /// <param name="deviceName">设备型号</param>
        /// <returns></returns>
        Task<BaseResponse> SendQueryTestDataListRequest(string queryInfoJson, string deviceName);
        #region 设备返回时 接口

        /// <summary>
        /// 处理解锁请求接口
        /// </summary>
        /// <param name="unlockResponse"></param>
        /// <returns></returns>
        Task ProcessUnlockResponse(UnlockTestDataResponse unlockResponse);

        /// <summary>
        /// 处理查询一条数据，返回请求接口
        /// </summary>
        /// <param name="queryResponse"></param>
        /// <returns></returns>
        Task ProcessQueryTestDataResponse(QueryTestDataResponse queryResponse);

        /// <summary>
        /// 处理查询设备信息请求接口
        /// </summary>
        /// <param name="queryResponse"></param>
        /// <returns></returns>
        Task ProcessQueryDeviceInfoResponse(List<DeviceStatusModel> queryResponse);

        /// <summary>
        /// 处理查询一条数据，返回请求接口
        /// </summary>
        /// <param name="queryResponse"></param>
        /// <returns></returns>
        Task ProcessQueryTestDataListResponse(QueryTestDataListResponse queryResponse);

        /// <summary>
        /// 处理错误返回
        /// </summary>
        /// <param name="errorResponse"></param>
        /// <returns></returns>
        Task ProcessErrorMessageResponse(ErrResponse errorResponse);


        #endregion
    }
}
