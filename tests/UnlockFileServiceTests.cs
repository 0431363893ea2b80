/*
 * Checks that UnlockFileService signs an UnlockData with an RSA private key into a JSON package
 * holding PayloadJson and SignatureBase64. ReadAndVerifyUnlockFile must return the data only when
 * the signature matches the public key it is given, and null in every other case.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;
using SyneZo.ConnServices.Models;
using SyneZo.ConnServices.Services;
using Xunit;

namespace SyneZo.ConnServices.Tests
{
    public class UnlockFileServiceTests
    {
        private static string MakeFile(RSA key)
        {
            var file = Path.GetTempFileName();
            var data = new UnlockData { Guid = "g-1", DeviceName = "DEV01", Barcodes = new List<string> { "SN001", "SN002" } };
            // ToXmlString(true) exports the private key for signing, while the reading side is
            // given only ToXmlString(false), the public part.
            UnlockFileService.GenerateUnlockFile(data, key.ToXmlString(true), file);
            return File.ReadAllText(file);
        }

        [Fact]
        public void SignedFileReadsBack()
        {
            using (var key = RSA.Create(2048))
            {
                // The file made with this key pair reads back with all three fields as they were
                // written.
                var data = UnlockFileService.ReadAndVerifyUnlockFile(MakeFile(key), key.ToXmlString(false));
                Assert.Equal("g-1", data.Guid);
                Assert.Equal("DEV01", data.DeviceName);
                Assert.Equal(new[] { "SN001", "SN002" }, data.Barcodes);
            }
        }

        [Fact]
        public void ChangedUnsignedOrForeignFileIsRefused()
        {
            using (var key = RSA.Create(2048))
            using (var other = RSA.Create(2048))
            {
                var content = MakeFile(key);
                var package = JsonConvert.DeserializeObject<UnlockFilePackage>(content);

                // Changing one barcode in the payload while keeping the old signature must fail
                // verification.
                var changed = new UnlockFilePackage { PayloadJson = package.PayloadJson.Replace("SN002", "SN003"), SignatureBase64 = package.SignatureBase64 };
                Assert.Null(UnlockFileService.ReadAndVerifyUnlockFile(JsonConvert.SerializeObject(changed), key.ToXmlString(false)));

                // A package with no signature at all is also refused with null.
                var unsigned = new UnlockFilePackage { PayloadJson = package.PayloadJson };
                Assert.Null(UnlockFileService.ReadAndVerifyUnlockFile(JsonConvert.SerializeObject(unsigned), key.ToXmlString(false)));

                // An untouched file checked against another key pair's public key is refused.
                Assert.Null(UnlockFileService.ReadAndVerifyUnlockFile(content, other.ToXmlString(false)));
            }
        }
    }
}
