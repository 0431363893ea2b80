using RJCP.IO.Ports;

namespace SyneZo.ConnServices.Models
{
    /// <summary>
    /// 串口连接配置
    /// </summary>
    public class SerialPortConfig
    {
        /// <summary>
        /// 串口名称 (如 "COM1", "COM2")
        /// </summary>
        public string PortName { get; set; } = "COM1";

        /// <summary>
        /// 波特率 (如 9600, 19200, 38400, 57600, 115200)
        /// </summary>
        public int BaudRate { get; set; } = 9600;

        /// <summary>
        /// 数据位 (通常为 8)
        /// </summary>
        public int DataBits { get; set; } = 8;

        /// <summary>
        /// 停止位
        /// </summary>
        public StopBits StopBits { get; set; }

        /// <summary>
        /// 校验位
        /// </summary>
        public Parity Parity { get; set; }

        /// <summary>
        /// 读取超时时间 (毫秒)
        /// </summary>
        public int ReadTimeout { get; set; } = 1000;

        /// <summary>
        /// 写入超时时间 (毫秒)
        /// </summary>
        public int WriteTimeout { get; set; } = 1000;
    }
}
