/*
 * IP address and port used to open a TCP connection.
 */
namespace SyneZo.ConnServices.Models
{
    public class TcpConfig
    {
        public string Ip { get; set; }
        public int Port { get; set; }
    }
}
