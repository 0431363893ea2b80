using System;

namespace SyneZo.Remote.Models
{
    /// <summary>
    /// 设备信息
    /// </summary>
    public class DeviceInfoModel
    {
        /// <summary>
        /// 设备名称
        /// </summary>
        public string DeviceName { get; set; }
    }

    /// <summary>
    /// 设备心跳
    /// </summary>
    public class DeviceHeartBeat
    {
        public string DeviceName { get; set; }
    }

    /// <summary>
    /// 设备登录请求
    /// </summary>
    public class DeviceLoginRequest
    {
        public DeviceInfoModel DeviceInfo { get; set; }
    }

    /// <summary>
    /// 设备状态
    /// </summary>
    public class DeviceStatusModel
    {
        public string DeviceName { get; set; }
        /// <summary>
        /// 是否在线
        /// </summary>
        public bool IsOnline { get; set; }
        /// <summary>
        /// 最后心跳时间
        /// </summary>
        public DateTime? LastHeartbeat { get; set; }
    }

    /// <summary>
    /// 错误返回
    /// </summary>
    public class ErrResponse
    {
        public string ErrorMessage { get; set; }
    }
}
