/*
 * String tags set in TcpInteractionModel.InteractionType; the wire value of Unlock is
 * "UnlockTestData", not the field name.
 */
namespace SyneZo.Remote.Enums
{
    /// <summary>
    /// TCP交互类型
    /// </summary>
    public static class TcpInteractionTypes
    {
        public const string QueryDeviceInfo = "QueryDeviceInfo";
        public const string Unlock = "UnlockTestData";
        public const string QueryTestData = "QueryTestData";
        public const string QueryTestDataList = "QueryTestDataList";
        public const string ErrorMessage = "ErrorMessage";
    }
}
