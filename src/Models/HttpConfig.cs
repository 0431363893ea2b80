namespace SyneZo.ConnServices.Models
{
    public class HttpConfig
    {
        public string HttpUrl { get; set; }
        /// <summary>
        /// Not read by the hub service shown; presumably milliseconds, 20000 by default.
        /// </summary>
        public int ResponseTimeout { get; set; } = 20000;
        /// <summary>
        /// 连接池容量，即同时存活的 HTTP 链路上限；&lt;=0 时按 1 处理
        /// </summary>
        public int MaxPoolSize { get; set; }
    }
}
