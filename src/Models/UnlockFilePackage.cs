/*
 * Pairs a JSON payload string with a Base64 signature string, both defaulting to empty.
 */
namespace SyneZo.ConnServices.Models
{
    public class UnlockFilePackage
    {
        public string PayloadJson { get; set; } = string.Empty;
        public string SignatureBase64 { get; set; } = string.Empty;
    }
}
