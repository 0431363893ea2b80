using System.Collections.Generic;
using System.Threading.Tasks;
using SyneZo.ConnServices.Models;
using SyneZo.Core.Models;

namespace SyneZo.ConnServices.Interfaces
{
    /// <summary>
    /// Hub contract; both this interface and IConnect take HttpConfig, and the server URL comes
    /// from it.
    /// </summary>
    public interface IWebSocketDeviceService : IConnect<HttpConfig>
    {
        /// <summary>
        /// 设备登录
        /// </summary>
        /// <param name="deviceInfo">设备信息</param>
        public Task<BaseResponse> DeviceLogin(DeviceInfoModel deviceInfo);
        /// <summary>
        /// 处理解锁请求
        /// </summary>
        /// <param name="unLockData">解锁数据</param>
        /// <returns></returns>
        public Task<BaseResponse> ProcessUnlockRequest(List<string> unLockData);
        /// <summary>
        /// 处理查询测试数据请求
        /// </summary>
        /// <param name="serialNumber">序列号</param>
        /// <returns></returns>
        public Task<BaseResponse> ProcessQueryTestDataRequest(string serialNumber);
        /// <summary>
        /// 处理查询测试数据列表请求
        /// </summary>
        /// <param name="queryInfoJson">查询信息Json</param>
        /// <returns></returns>
        public Task<BaseResponse> ProcessQueryTestDataListRequest(string queryInfoJson);
    }
}
