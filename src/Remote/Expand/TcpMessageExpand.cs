/*
 * Converts TcpInteractionModel to and from UTF-8 JSON bytes; parsing reports problems as a failed
 * BaseResponse with null data instead of throwing.
 */
using System;
using System.Text;
using Newtonsoft.Json;
using SyneZo.Core.Models;
using SyneZo.Remote.Models;

namespace SyneZo.Remote.Expand
{
    /// <summary>
    /// TCP消息的打包与解析；分包由适配器负责
    /// </summary>
    public static class TcpMessageExpand
    {
        /// <summary>
        /// 生成发送数据（UTF-8 Json）
        /// </summary>
        public static byte[] SendRequestCreate(this TcpInteractionModel model)
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(model));
        }

        /// <summary>
        /// 解析收到的消息，失败时返回失败结果而不抛出
        /// </summary>
        public static BaseResponse<TcpInteractionModel> ParseTcpMessage(this ReadOnlySpan<byte> data)
        {
            try
            {
                // The span must hold exactly one whole message; truncated JSON or text left after
                // the object throws here and comes back as a failure.
                var model = JsonConvert.DeserializeObject<TcpInteractionModel>(Encoding.UTF8.GetString(data));
                if (model == null)
                    return new BaseResponse<TcpInteractionModel>(null, new Exception("消息为空"));
                return new BaseResponse<TcpInteractionModel>(model, "解析成功");
            }
            catch (Exception ex)
            {
                // ResponseInfo gets the prefixed text while ResponseErrorInfo keeps the bare
                // exception message.
                return new BaseResponse<TcpInteractionModel>(null, ex, $"消息解析失败: {ex.Message}");
            }
        }
    }
}
