/*
 * Result type for the services: success is built from an info string, failure from an exception,
 * and BaseResponse<T> adds a data payload to either. The exception object is kept out of JSON, so
 * after serialization only its message survives, in ResponseErrorInfo.
 */
using System;

namespace SyneZo.Core.Models
{
    /// <summary>
    /// 通用响应结果
    /// </summary>
    public class BaseResponse
    {
        /// <summary>
        /// 是否成功
        /// </summary>
        public bool IsSuccess { get; set; }
        /// <summary>
        /// 响应信息
        /// </summary>
        public string ResponseInfo { get; set; }
        /// <summary>
        /// 错误信息（异常消息）
        /// </summary>
        public string ResponseErrorInfo { get; set; }
        /// <summary>
        /// 错误详情；异常对象不参与序列化，其消息由 ResponseErrorInfo 传递
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public Exception ResponseErrorDetail { get; set; }

        /// <summary>
        /// Leaves IsSuccess false and every string null.
        /// </summary>
        public BaseResponse() { }

        /// <summary>
        /// 成功响应
        /// </summary>
        public BaseResponse(string info)
        {
            IsSuccess = true;
            ResponseInfo = info;
        }

        /// <summary>
        /// 失败响应；info 为空时取异常消息
        /// </summary>
        public BaseResponse(Exception ex, string info = "")
        {
            IsSuccess = false;
            // With info null or empty, ResponseInfo falls back to the exception message; a null ex
            // gives null info and error fields while IsSuccess stays false.
            ResponseInfo = string.IsNullOrEmpty(info) ? ex?.Message : info;
            ResponseErrorInfo = ex?.Message;
            ResponseErrorDetail = ex;
        }
    }

    /// <summary>
    /// 带数据的响应结果
    /// </summary>
    public class BaseResponse<T> : BaseResponse
    {
        /// <summary>
        /// 响应数据
        /// </summary>
        public T ResponseData { get; set; }

        public BaseResponse() { }

        public BaseResponse(T data, string info) : base(info)
        {
            ResponseData = data;
        }

        public BaseResponse(T data, Exception ex, string info = "") : base(ex, info)
        {
            ResponseData = data;
        }
    }
}
