using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using WorkerEngine;

namespace HydraShared
{
    /// <summary>
    /// The product's licence from the maker's backend
    /// </summary>
    public static class HydraLicense
    {
        /// <summary>
        /// The licence's interaction data; null while the backend has not granted a licence
        /// </summary>
        public static ProductInteraction ProductInteractionHydra { get; set; }

        /// <summary>
        /// Asks the licence backend for the licence; throws if it refuses
        /// </summary>
        public static async Task UpdateLicenseAsync(int concurrentUsers, bool reportUsage)
        {
            var url = Config.LicenseBackendUrl + (reportUsage ? $"&ccu={concurrentUsers}" : "");
            var response = await HydraHttpStaticClient.GetClient().GetAsync(url);
            response.EnsureSuccessStatusCode();
            ProductInteractionHydra = JsonConvert.DeserializeObject<ProductInteraction>(LicenseCryptoRsaEngine.ReadSignedData(await response.Content.ReadAsStringAsync()));
        }

        public class ProductInteraction
        {
            public string Id { get; set; }
            public ProductInteractionConfigData ConfigData { get; set; }
        }

        public class ProductInteractionConfigData
        {
            public string AltAvdAgentDownloadUrl { get; set; }
            public string AltAvdBootloaderDownloadUrl { get; set; }
        }

        /// <summary>
        /// Verifies data signed by the maker: {"Data": "...", "Signature": "base64 RSA SHA256 signature of Data"}
        /// </summary>
        public static class LicenseCryptoRsaEngine
        {
            /// <summary>
            /// The maker's public key (PEM); the maker's own, not held by this project, so signed data is refused
            /// </summary>
            private const string MakerPublicKey = "";

            public static string ReadSignedData(string signedData)
            {
                if (string.IsNullOrEmpty(MakerPublicKey))
                    throw new CryptographicException("No public key of the maker to verify the signed data");
                var signed = JsonConvert.DeserializeAnonymousType(signedData, new { Data = "", Signature = "" });
                using var rsa = RSA.Create();
                rsa.ImportFromPem(MakerPublicKey);
                if (!rsa.VerifyData(Encoding.UTF8.GetBytes(signed.Data), Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    throw new CryptographicException("The signature of the data is not valid");
                return signed.Data;
            }
        }
    }
}
