namespace SyneZo.ConnServices.Models
{
    /// <summary>
    /// Sent when the SN is scanned at loading; the ticket number from the reply is later reused in
    /// the work report.
    /// </summary>
    public class SerialNumberVerifyModel
    {
        /// <summary>
        /// 整机SN号
        /// </summary>
        public string Serial_Number { get; set; } = string.Empty;
        /// <summary>
        /// 工站编码
        /// </summary>
        public string Station_Number { get; set; } = string.Empty;
        /// <summary>
        /// 操作工单编码，上料扫SN时返回，结束时报工时上传
        /// </summary>
        public string Ticket_Number { get; set; } = string.Empty;
    }
}
