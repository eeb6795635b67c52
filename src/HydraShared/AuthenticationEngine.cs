/*
 * Holds the engine's AES-GCM key for stored secrets and the in-memory list of tenants with their
 * service principals. SceneLoadAsync has to run before secrets are encrypted or decrypted, since
 * it reads the key from the CryptoKey system state row (making a random 32-byte one on the first
 * start) and then builds each AuthenticationScene with its decrypted secret. EstablishNewCryptoKey
 * rotates the key for the secrets of scenes, host pools and resource automations in one database
 * save. The scenes share the static key and logger and hand out Azure credentials and a cached
 * ArmClient built from their secret.
 */
using System.Security.Cryptography;
using System.Text;
using Azure;
using Azure.Core;
using Azure.Identity;
using Azure.ResourceManager;
using HydraShared.DB;
using HydraShared.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace HydraShared
{
    /// <summary>
    /// The tenants (scenes) with their service principals, and the product's crypto key for stored secrets
    /// </summary>
    public static class AuthenticationEngine
    {
        /// <summary>
        /// The 32-byte AES-256 key used by EncryptString, DecryptString and key rotation; null
        /// until SceneLoadAsync has run.
        /// </summary>
        private static byte[] _cryptoKey;

        /// <summary>
        /// May stay null, in which case invalid service principal messages are dropped.
        /// </summary>
        public static ILogger Logger { get; set; }

        /// <summary>
        /// SceneLoadAsync replaces the list as a whole rather than changing it in place, so code
        /// holding the old reference keeps a complete set.
        /// </summary>
        public static List<AuthenticationScene> AuthenticationScenes { get; set; } = new();

        /// <summary>
        /// Loads the crypto key (a new one is made on the first start) and the enabled scenes from the database
        /// </summary>
        public static async Task SceneLoadAsync()
        {
            // The key is read once per process; later calls only rebuild the scenes.
            if (_cryptoKey == null)
            {
                await using var db = new HydraDbContext();
                var state = await db.SystemStates.FirstOrDefaultAsync(n => n.Type == SystemStateType.CryptoKey);
                if (state == null)
                {
                    // First start: 32 random bytes, stored as base64, become the key; everything
                    // encrypted afterwards depends on this row, so without it those values cannot
                    // be decrypted.
                    state = new SystemState { Type = SystemStateType.CryptoKey, Store = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)) };
                    db.SystemStates.Add(state);
                    await db.SaveChangesAsync();
                }
                _cryptoKey = Convert.FromBase64String(state.Store);
            }

            var scenes = new List<AuthenticationScene>();
            foreach (var scene in await Repository.ScenesGetAsync(false))
            {
                var authenticationScene = new AuthenticationScene
                {
                    Id = scene.Id,
                    DisplayName = scene.DisplayName,
                    Enabled = scene.Enabled,
                    AadTenantId = scene.AadTenantId,
                    AadApplicationId = scene.AadApplicationId,
                    AadEndpoints = scene.AadEndpoints,
                    ResEndpoints = scene.ResEndpoints
                };
                // A secret that does not decrypt with the current key still yields a scene, with
                // an empty secret, because DecryptString returns an empty string on failure.
                authenticationScene.TestSecret(authenticationScene.DecryptString(scene.AadApplicationSecretEncrypted));
                scenes.Add(authenticationScene);
            }
            AuthenticationScenes = scenes;
        }

        /// <summary>
        /// Makes a new crypto key and re-encrypts the stored secrets with it
        /// </summary>
        /// <returns>null, or the error</returns>
        public static async Task<string> EstablishNewCryptoKey()
        {
            // Any failure, including a missing CryptoKey row, ends with the exception message
            // before the new key is saved or adopted, so the database and the in-memory key stay
            // on the old key.
            try
            {
                var newKey = RandomNumberGenerator.GetBytes(32);
                // A value that does not decrypt with the current key (null, not base64, too short,
                // wrong tag) or that holds an empty plain text is kept unchanged instead of being
                // encrypted anew.
                string ReEncrypt(string value)
                {
                    var plain = Decrypt(value, _cryptoKey);
                    return string.IsNullOrEmpty(plain) ? value : Encrypt(plain, newKey);
                }
                // Rewrites every string property whose name ends in Encrypted, at any depth, so in
                // {"Rollout":{"LocalPwEncrypted":"..."}} the nested value is re-encrypted while
                // other properties stay as they are; the cast fails if the root is a plain value,
                // which aborts the whole rotation.
                string ReEncryptJson(string json)
                {
                    if (string.IsNullOrEmpty(json))
                        return json;
                    var token = (JContainer)JToken.Parse(json);
                    foreach (var property in token.Descendants().OfType<JProperty>().Where(n => n.Name.EndsWith("Encrypted") && n.Value.Type == JTokenType.String))
                        property.Value = ReEncrypt(property.Value.ToString());
                    return token.ToString(Newtonsoft.Json.Formatting.None);
                }

                await using var db = new HydraDbContext();
                // Scene columns are found through reflection, so any Scene property ending in
                // Encrypted is rotated; a secret column without that suffix would stay on the old
                // key and no longer decrypt afterwards.
                foreach (var scene in db.Scenes)
                    foreach (var property in typeof(Scene).GetProperties().Where(n => n.Name.EndsWith("Encrypted")))
                        property.SetValue(scene, ReEncrypt((string)property.GetValue(scene)));
                foreach (var hostPool in db.HostPools)
                    hostPool.Configuration = ReEncryptJson(hostPool.Configuration);
                foreach (var automation in db.AzResourceAutomations)
                    automation.ConfigurationJson = ReEncryptJson(automation.ConfigurationJson);
                // The new key goes into the same SaveChangesAsync as the re-encrypted rows, and
                // _cryptoKey is swapped only after that save succeeds.
                var state = await db.SystemStates.FirstAsync(n => n.Type == SystemStateType.CryptoKey);
                state.Store = Convert.ToBase64String(newKey);
                await db.SaveChangesAsync();
                _cryptoKey = newKey;
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Output is base64 of nonce (12 bytes), tag (16 bytes) and cipher text of the plain text's
        /// length, so a 5-byte UTF-8 value gives 12 + 16 + 5 = 33 bytes, 44 base64 characters; a
        /// fresh random nonce makes each call's output differ. Null stays null.
        /// </summary>
        private static string Encrypt(string value, byte[] key)
        {
            if (value == null)
                return null;
            var plain = Encoding.UTF8.GetBytes(value);
            var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
            var cipher = new byte[plain.Length];
            var tag = new byte[AesGcm.TagByteSizes.MaxSize];
            using var aes = new AesGcm(key, tag.Length);
            aes.Encrypt(nonce, plain, cipher, tag);
            return Convert.ToBase64String(nonce.Concat(tag).Concat(cipher).ToArray());
        }

        /// <returns>the plain text, or "" if the value is no cipher text of the key</returns>
        private static string Decrypt(string value, byte[] key)
        {
            try
            {
                var data = Convert.FromBase64String(value);
                // Splits the layout written by Encrypt; input shorter than 28 bytes, a different
                // key or any altered byte throws and ends in the catch.
                var nonce = data[..AesGcm.NonceByteSizes.MaxSize];
                var tag = data[nonce.Length..(nonce.Length + AesGcm.TagByteSizes.MaxSize)];
                var cipher = data[(nonce.Length + tag.Length)..];
                var plain = new byte[cipher.Length];
                using var aes = new AesGcm(key, tag.Length);
                aes.Decrypt(nonce, cipher, tag, plain);
                return Encoding.UTF8.GetString(plain);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// A tenant with its service principal
        /// </summary>
        public class AuthenticationScene
        {
            private string _secret;
            private string _resEndpoints;
            /// <summary>
            /// Built on first use by GetAzResArmClientAsync and reused until TestSecret clears it.
            /// </summary>
            private ArmClient _armClient;

            public Guid Id { get; set; }
            public string DisplayName { get; set; }
            public bool Enabled { get; set; }
            public Guid AadTenantId { get; set; }
            public Guid AadApplicationId { get; set; }

            /// <summary>Name of the Azure environment of the tenant</summary>
            public string AadEndpoints { get; set; }

            /// <summary>Name of the Azure environment of the resources; the tenant's if not set</summary>
            public string ResEndpoints
            {
                get => _resEndpoints ?? AadEndpoints;
                set => _resEndpoints = value;
            }

            /// <summary>
            /// Sets the secret of the service principal to work (or test) with
            /// </summary>
            public void TestSecret(string secret)
            {
                _secret = secret;
                // Dropping the cached client makes the next GetAzResArmClientAsync build one with
                // the new secret.
                _armClient = null;
            }

            public string EncryptString(string value, Correlation correlation = null)
            {
                return Encrypt(value, _cryptoKey);
            }

            public string DecryptString(string value, Correlation correlation = null)
            {
                return Decrypt(value, _cryptoKey);
            }

            public async Task<TokenCredential> GetAzResTokenCredentialAsync(Correlation correlation = null)
            {
                // A new credential on each call, signing in at the authentication endpoint of the
                // tenant's environment (AadEndpoints), not the resource environment; instance
                // discovery is off, so the authority host is used as given.
                var environment = Tools.Az.GetAzureEnvironmentFromName(AadEndpoints);
                return new ClientSecretCredential(AadTenantId.ToString(), AadApplicationId.ToString(), _secret,
                    new ClientSecretCredentialOptions { AuthorityHost = new Uri(environment.AuthenticationEndpoint), DisableInstanceDiscovery = true });
            }

            public async Task<ArmClient> GetAzResArmClientAsync(Correlation correlation = null)
            {
                if (_armClient == null)
                {
                    // The resource manager endpoint comes from ResEndpoints, which falls back to
                    // AadEndpoints, and the same string serves as the token audience of the
                    // ArmEnvironment.
                    var environment = Tools.Az.GetAzureEnvironmentFromName(ResEndpoints);
                    _armClient = new ArmClient(await GetAzResTokenCredentialAsync(correlation), null,
                        new ArmClientOptions { Environment = new ArmEnvironment(new Uri(environment.ResourceManagerEndpoint), environment.ResourceManagerEndpoint) });
                }
                return _armClient;
            }

            /// <summary>
            /// Logs when an Azure error shows that the service principal of the scene is no longer valid
            /// </summary>
            public async Task ServicePrincipalInvalidLoggingTest(Exception ex)
            {
                // Only authentication failures and HTTP 401 responses are logged; other errors,
                // such as a 403 or 404, pass without a message.
                if (ex is AuthenticationFailedException || ex is RequestFailedException { Status: 401 })
                    Logger?.LogError(ex, "The service principal of the scene {Scene} is invalid: {Message}", DisplayName, ex.Message);
            }

            /// <summary>
            /// True if the credentials differ from the other scene's
            /// </summary>
            public bool CredentialsDiffer(AuthenticationScene other)
            {
                // ResEndpoints is compared through its getter, so a scene with ResEndpoints unset
                // and AadEndpoints "X" equals one with both set to "X"; a null other counts as
                // different.
                return other == null || other.AadTenantId != AadTenantId || other.AadApplicationId != AadApplicationId || other._secret != _secret ||
                       other.AadEndpoints != AadEndpoints || other.ResEndpoints != ResEndpoints;
            }
        }
    }
}
