namespace SyneZo.ConnServices.Models
{
    public class HttpConfig
    {
        public string HttpUrl { get; set; }
        /// <summary>
        /// Not read by the hub service shown; presumably milliseconds, 20000 by default.
        /// </summary>
        public int ResponseTimeout { get; set; } = 20000;
    }
}
