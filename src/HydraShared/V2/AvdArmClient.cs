/*
 * Sends Azure Virtual Desktop requests as raw ARM calls through an ArmClient's HTTP pipeline, so
 * they use that client's credentials, and returns the response bodies as Newtonsoft JSON. Every
 * public method goes through SendAsync, which builds the URI, throws RequestFailedException on an
 * error status and returns null for an empty body. Only GetAsync maps 404 to null.
 */
using Azure;
using Azure.Core;
using Azure.ResourceManager;
using Newtonsoft.Json.Linq;

namespace HydraShared.V2
{
    /// <summary>
    /// Reads and writes Azure Virtual Desktop resources as ARM JSON through the ArmClient's pipeline
    /// </summary>
    public class AvdArmClient : ArmResource
    {
        private const string ApiVersion = "2024-04-03";

        /// <summary>
        /// Rooted at ResourceIdentifier.Root, the instance is bound to no resource, so each call
        /// names its target by a full resource id or path.
        /// </summary>
        public AvdArmClient(ArmClient client) : base(client, ResourceIdentifier.Root)
        {
        }

        /// <returns>the resource, or null if it doesn't exist</returns>
        public async Task<JObject> GetAsync(string resourceId)
        {
            return (JObject)await SendAsync(RequestMethod.Get, resourceId, null, true);
        }

        public async Task<List<JObject>> ListAsync(string collectionPath)
        {
            var result = new List<JObject>();
            // Each page holds its items under "value". The nextLink is cut to its path and query,
            // so the request goes to this client's endpoint and keeps the link's own query,
            // api-version included.
            for (var page = await SendAsync(RequestMethod.Get, collectionPath, null, false); page != null;)
            {
                result.AddRange(page["value"].Children<JObject>());
                var next = page["nextLink"]?.ToString();
                page = string.IsNullOrEmpty(next) ? null : await SendAsync(RequestMethod.Get, new Uri(next).PathAndQuery, null, false);
            }
            return result;
        }

        public async Task<JObject> PatchAsync(string resourceId, JObject body)
        {
            return (JObject)await SendAsync(RequestMethod.Patch, resourceId, body, false);
        }

        public async Task<JToken> PostAsync(string path, JObject body)
        {
            return await SendAsync(RequestMethod.Post, path, body, false);
        }

        public async Task DeleteAsync(string resourceId)
        {
            await SendAsync(RequestMethod.Delete, resourceId, null, false);
        }

        private async Task<JToken> SendAsync(RequestMethod method, string path, JObject body, bool nullIfNotFound)
        {
            using var message = Pipeline.CreateMessage();
            message.Request.Method = method;
            var uri = new RequestUriBuilder();
            uri.Reset(Endpoint);
            // A path that already has a query keeps it as given. Only a bare path gets the
            // api-version constant appended.
            var parts = path.Split('?');
            uri.AppendPath(parts[0], false);
            if (parts.Length > 1)
                uri.Query = "?" + parts[1];
            else
                uri.AppendQuery("api-version", ApiVersion, true);
            message.Request.Uri = uri;
            if (body != null)
            {
                message.Request.Headers.Add("Content-Type", "application/json");
                message.Request.Content = RequestContent.Create(BinaryData.FromString(body.ToString()));
            }
            await Pipeline.SendAsync(message, CancellationToken.None);
            var response = message.Response;
            // This is checked before IsError, so a 404 becomes null only for GetAsync. The other
            // methods throw on it.
            if (nullIfNotFound && response.Status == 404)
                return null;
            if (response.IsError)
                throw new RequestFailedException(response);
            var text = response.Content.ToString();
            // An empty body, as a delete may return, gives null, so callers that cast or index the
            // result must allow for it.
            return string.IsNullOrWhiteSpace(text) ? null : JToken.Parse(text);
        }
    }
}
