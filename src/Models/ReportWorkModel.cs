namespace SyneZo.ConnServices.Models
{
    /// <summary>
    /// Upload at the end of work; Ticket_Number must be the one returned by the serial number
    /// check.
    /// </summary>
    public class ReportWorkModel
    {
        /// <summary>
        /// 整机SN号
        /// </summary>
        public string Serial_Number { get; set; } = string.Empty;
        /// <summary>
        /// 开始工作时间
        /// </summary>
        public string Start_Time { get; set; } = string.Empty;
        /// <summary>
        /// 测试时长
        /// </summary>
        public string Test_Time { get; set; } = string.Empty;
        /// <summary>
        /// 测试结果
        /// </summary>
        public string Test_Result { get; set; } = string.Empty;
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
