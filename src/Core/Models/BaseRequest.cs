namespace SyneZo.Core.Models
{
    /// <summary>
    /// 请求参数基类
    /// </summary>
    public class BaseRequest
    {
    }
}
