using System.Threading.Tasks;
using TouchSocket.Sockets;
using SyneZo.ConnServices.Models;
using SyneZo.Core.Models;
using SyneZo.Remote.Models;

namespace SyneZo.ConnServices.Interfaces
{
    /// <summary>
    /// TCP counterpart of the hub service; login takes no argument and draws on DeviceInfo instead.
    /// </summary>
    public interface ITcpDeviceService: IConnect<TcpConfig>
    {
        /// <summary>
        /// 连接的客户端
        /// </summary>
        public TcpClient ConnClient { get; }
        /// <summary>
        /// 设备信息
        /// </summary>
        public SyneZo.Remote.Models.DeviceInfoModel DeviceInfo { get; }
        /// <summary>
        /// 心跳
        /// </summary>
        /// <param name="heartbeatInterval">间隔</param>
        public void Heartbeat(int heartbeatInterval = 5000);
        /// <summary>
        /// 设备登录
        /// </summary>
        public Task<BaseResponse> DeviceLogin();
        /// <summary>
        /// 用于发送请求
        /// </summary>
        /// <param name="msg">消息</param>
        public Task<BaseResponse> SendRequest(TcpInteractionModel msg);
        /// <summary>
        /// 处理登录响应
        /// </summary>
        /// <param name="loginResponse">登录响应</param>
        public Task ProcessLoginResponse(BaseResponse loginResponse);
        /// <summary>
        /// 处理解锁请求
        /// </summary>
        /// <param name="unlockRequest">解锁请求</param>
        /// <returns></returns>
        public Task ProcessUnlockRequest(UnlockTestDataRequest unlockRequest);
        /// <summary>
        /// 处理查询测试数据请求
        /// </summary>
        /// <param name="queryTestDataRequest">查询测试数据请求</param>
        /// <returns></returns>
        public Task ProcessQueryTestDataRequest(QueryTestDataRequest queryTestDataRequest);
        /// <summary>
        /// 处理查询测试数据列表请求
        /// </summary>
        /// <param name="queryTestDataListRequest">查询测试数据列表请求</param>
        /// <returns></returns>
        public Task ProcessQueryTestDataListRequest(QueryTestDataListRequest queryTestDataListRequest);
    }
}
