/*
 * Creates and checks signed unlock files. The signer serializes UnlockData to JSON, signs the
 * SHA-256 hash of its UTF-8 bytes with an RSA private key, and writes the JSON text and the Base64
 * signature into an UnlockFilePackage. The verifier hashes the stored JSON text again and checks
 * the signature with the public key. Storing the exact payload string means verification never
 * depends on serializing the data again.
 */
using System;
using System.Text;
using System.Text.Json;
using SyneZo.ConnServices.Models;
using System.Security.Cryptography;
using System.IO;
using Newtonsoft.Json;

namespace SyneZo.ConnServices.Services
{
    // 核心部分：文件生成与验证逻辑
    public class UnlockFileService
    {
        // === 1. 生成文件 (Signer) ===
        public static void GenerateUnlockFile(UnlockData data, string privateKeyXml, string filePath)
        {
            // 1. 序列化数据 (转为 JSON 字符串)
            string payloadJson = Newtonsoft.Json.JsonConvert.SerializeObject(data);
            // These exact UTF-8 bytes are what get signed; the verifier hashes the same stored
            // text.
            byte[] dataBytes = System.Text.Encoding.UTF8.GetBytes(payloadJson);

            // 2. 使用私钥签名
            byte[] signatureBytes;
            using (RSACryptoServiceProvider rsaPrivate = new RSACryptoServiceProvider())
            {
                rsaPrivate.FromXmlString(privateKeyXml); // 导入私钥

                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] hash = sha256.ComputeHash(dataBytes);
                    // 签名指纹
                    signatureBytes = rsaPrivate.SignHash(hash, CryptoConfig.MapNameToOID("SHA256"));
                }
            }

            // 3. 打包成最终的 JSON 文件格式
            var package = new UnlockFilePackage
            {
                PayloadJson = payloadJson,
                SignatureBase64 = System.Convert.ToBase64String(signatureBytes)
            };

            // 4. 写入文件 (使用 Pretty Print 格式化方便查看，实际可压缩)
            var packageString = Newtonsoft.Json.JsonConvert.SerializeObject(package, Formatting.Indented);
            // Any existing file at filePath is overwritten.
            File.WriteAllText(filePath, packageString);
        }

        // === 2. 验证文件 (Verifier) ===
        public static UnlockData ReadAndVerifyUnlockFile(string fileContent, string publicKeyXml)
        {
            // 1. 解析文件结构
            var package = Newtonsoft.Json.JsonConvert.DeserializeObject<UnlockFilePackage>(fileContent);
            // A malformed package returns null after a console message, just as a bad signature
            // does, so a caller cannot tell the two apart.
            if (package == null || string.IsNullOrEmpty(package.PayloadJson) || string.IsNullOrEmpty(package.SignatureBase64))
            {
                System.Console.WriteLine("解锁文件格式错误或数据损坏！");
                return null;
            }

            // 2. 验证签名
            byte[] dataBytes = System.Text.Encoding.UTF8.GetBytes(package.PayloadJson);
            // Text that is not valid Base64 throws FormatException, which this method does not
            // catch.
            byte[] signatureBytes = System.Convert.FromBase64String(package.SignatureBase64);
            bool isValid = false;

            using (RSACryptoServiceProvider rsaPublic = new RSACryptoServiceProvider())
            {
                rsaPublic.FromXmlString(publicKeyXml); // 导入公钥

                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] hash = sha256.ComputeHash(dataBytes);
                    isValid = rsaPublic.VerifyHash(hash, CryptoConfig.MapNameToOID("SHA256"), signatureBytes);
                }
            }

            // The payload is deserialized only after its signature has been verified.
            if (isValid)
                return Newtonsoft.Json.JsonConvert.DeserializeObject<UnlockData>(package.PayloadJson);
            else
                return null;

        }
    }
}
