using System.Collections.Generic;

namespace SyneZo.Remote.Models
{
    /// <summary>
    /// 解锁测试数据请求
    /// </summary>
    public class UnlockTestDataRequest
    {
        public string DeviceName { get; set; }
        /// <summary>
        /// 序列号列表
        /// </summary>
        public List<string> SerialNumberList { get; set; }
    }

    /// <summary>
    /// 解锁测试数据返回
    /// </summary>
    public class UnlockTestDataResponse
    {
        public string DeviceName { get; set; }
        public List<string> SerialNumberList { get; set; }
    }

    /// <summary>
    /// 查询一条测试数据请求
    /// </summary>
    public class QueryTestDataRequest
    {
        public string DeviceName { get; set; }
        public string SerialNumber { get; set; }
    }

    /// <summary>
    /// 查询一条测试数据返回
    /// </summary>
    public class QueryTestDataResponse
    {
        public string DeviceName { get; set; }
        public string SerialNumber { get; set; }
        /// <summary>
        /// 测试数据Json
        /// </summary>
        public string TestDataJson { get; set; }
    }

    /// <summary>
    /// 查询测试数据列表请求
    /// </summary>
    public class QueryTestDataListRequest
    {
        public string DeviceName { get; set; }
        /// <summary>
        /// 查询条件Json
        /// </summary>
        public string QueryInfoJson { get; set; }
    }

    /// <summary>
    /// 查询测试数据列表返回
    /// </summary>
    public class QueryTestDataListResponse
    {
        public string DeviceName { get; set; }
        /// <summary>
        /// 测试数据列表Json
        /// </summary>
        public string TestDataListJson { get; set; }
    }
}
