namespace SyneZo.Remote.Models
{
    /// <summary>
    /// TCP交互消息
    /// </summary>
    public class TcpInteractionModel
    {
        /// <summary>
        /// 交互类型，见 TcpInteractionTypes
        /// </summary>
        public string InteractionType { get; set; }
        /// <summary>
        /// 交互数据Json
        /// </summary>
        public string JsonData { get; set; }
    }
}
