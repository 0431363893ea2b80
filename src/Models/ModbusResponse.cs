/*
 * Static factories that build ModbusResponse<T> objects for the four outcomes of a Modbus read or
 * write, filling the success flag and message fields inherited from BaseResponse. Of the four,
 * only ReadSuccess sets RegistersData. The two error factories keep the exception object in
 * ResponseErrorDetail and its message in ResponseErrorInfo.
 */
using System;
using SyneZo.Core.Models;

namespace SyneZo.ConnServices.Models
{
    /// <summary>
    /// Modbus读写响应
    /// </summary>
    /// <typeparam name="T">寄存器数据类型</typeparam>
    public class ModbusResponse<T> : BaseResponse
    {
        /// <summary>
        /// 寄存器数据
        /// </summary>
        public T[]? RegistersData { get; set; }

        /// <summary>
        /// 创建成功的读取响应
        /// </summary>
        /// <param name="data">寄存器数据</param>
        /// <returns>成功的响应</returns>
        public static ModbusResponse<T> ReadSuccess(T[] data)
        {
            // The data array is stored as given, and ResponseInfo gets a fixed success text.
            return new ModbusResponse<T>
            {
                IsSuccess = true,
                ResponseInfo = "读取成功",
                RegistersData = data
            };
        }

        /// <summary>
        /// 创建失败的读取响应
        /// </summary>
        /// <param name="ex">异常信息</param>
        /// <param name="errorMsg">错误消息</param>
        /// <returns>失败的响应</returns>
        public static ModbusResponse<T> ReadError(Exception ex, string errorMsg = "")
        {
            // A null or empty errorMsg falls back to the exception text, so ReadError(ex) puts the
            // same string in ResponseInfo and ResponseErrorInfo.
            if (string.IsNullOrEmpty(errorMsg))
                errorMsg = ex.Message;

            return new ModbusResponse<T>
            {
                IsSuccess = false,
                ResponseInfo = errorMsg,
                ResponseErrorInfo = ex.Message,
                ResponseErrorDetail = ex
            };
        }

        /// <summary>
        /// 创建成功的写入响应
        /// </summary>
        /// <returns>成功的响应</returns>
        public static ModbusResponse<T> WriteSuccess()
        {
            // RegistersData stays null on write results, so callers should not read data from
            // them.
            return new ModbusResponse<T>
            {
                IsSuccess = true,
                ResponseInfo = "写入成功"
            };
        }

        /// <summary>
        /// 创建失败的写入响应
        /// </summary>
        /// <param name="ex">异常信息</param>
        /// <param name="errorMsg">错误消息</param>
        /// <returns>失败的响应</returns>
        public static ModbusResponse<T> WriteError(Exception ex, string errorMsg = "")
        {
            // Same fallback as ReadError: with no errorMsg, the exception message fills both
            // message fields.
            if (string.IsNullOrEmpty(errorMsg))
                errorMsg = ex.Message;

            return new ModbusResponse<T>
            {
                IsSuccess = false,
                ResponseInfo = errorMsg,
                ResponseErrorInfo = ex.Message,
                ResponseErrorDetail = ex
            };
        }
    }
}
