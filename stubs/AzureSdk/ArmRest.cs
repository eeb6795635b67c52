// Replacement for the unserved packages Azure.ResourceManager.Network and Azure.ResourceManager.Hci:
// the shared internal helpers (REST call through the ArmClient pipeline, JSON helpers, completed operations).
using System.ClientModel.Primitives;
using System.Text.Json.Nodes;
using Azure;
using Azure.Core;
using Azure.Core.Pipeline;
using Azure.ResourceManager;
using Azure.ResourceManager.Resources.Models;

namespace AzureSdk
{
    internal static class ArmRest
    {
        // Sends one request to Resource Manager; a non-2xx answer throws RequestFailedException
        // (except 404 when allowNotFound is set, then the caller checks response.Status).
        public static async Task<Response> SendAsync(HttpPipeline pipeline, Uri endpoint, RequestMethod method, string path, string apiVersion, JsonNode body, CancellationToken cancellationToken, string expand = null, bool allowNotFound = false)
        {
            using HttpMessage message = pipeline.CreateMessage();
            Request request = message.Request;
            request.Method = method;
            request.Uri.Reset(endpoint);
            request.Uri.AppendPath(path, false);
            request.Uri.AppendQuery("api-version", apiVersion, true);
            if (expand != null)
            {
                request.Uri.AppendQuery("$expand", expand, true);
            }
            request.Headers.Add("Accept", "application/json");
            if (body != null)
            {
                request.Headers.Add("Content-Type", "application/json");
                request.Content = RequestContent.Create(BinaryData.FromString(body.ToJsonString()));
            }
            await pipeline.SendAsync(message, cancellationToken).ConfigureAwait(false);
            Response response = message.Response;
            // Any 2xx status passes here, while the SDK's generated REST clients accept only the
            // status codes listed for each operation and throw RequestFailedException on any
            // other.
            if ((response.Status < 200 || response.Status > 299) && !(allowNotFound && response.Status == 404))
            {
                throw new RequestFailedException(response);
            }
            return response;
        }

        public static JsonObject ParseBody(Response response)
        {
            string text = response.Content?.ToString();
            return (string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text) as JsonObject) ?? new JsonObject();
        }

        // Sets the key, or removes it when the value is null (so nulls are omitted).
        public static void Set(JsonObject json, string name, JsonNode value)
        {
            if (value == null)
            {
                json.Remove(name);
            }
            else
            {
                json[name] = value;
            }
        }

        public static JsonNode WriteExtendedLocation(ExtendedLocation location) => location == null ? null : JsonNode.Parse(ModelReaderWriter.Write(location).ToString());

        public static ExtendedLocation ReadExtendedLocation(JsonNode json) => json is JsonObject ? ModelReaderWriter.Read<ExtendedLocation>(BinaryData.FromString(json.ToJsonString())) : null;

        public static Dictionary<string, string> ReadTags(JsonObject json)
        {
            var tags = new Dictionary<string, string>();
            foreach (var kvp in json?["tags"] as JsonObject ?? new JsonObject())
            {
                tags[kvp.Key] = kvp.Value?.GetValue<string>();
            }
            return tags;
        }

        public static JsonObject WriteTags(IDictionary<string, string> tags) => new JsonObject(tags.Select(kvp => KeyValuePair.Create(kvp.Key, (JsonNode)kvp.Value)));
    }

    // The service answers synchronously, so an operation is already completed when it is returned.
    internal sealed class CompletedArmOperation : ArmOperation
    {
        private readonly Response _response;

        public CompletedArmOperation(Response response) => _response = response;

        public override string Id => _response.Headers.RequestId ?? string.Empty;

        public override bool HasCompleted => true;

        public override Response GetRawResponse() => _response;

        /// <summary>
        /// No request is sent: both UpdateStatus methods return the response of the original call,
        /// whereas the SDK's long-running operations poll the service for a new status.
        /// </summary>
        public override Response UpdateStatus(CancellationToken cancellationToken = default) => _response;

        public override ValueTask<Response> UpdateStatusAsync(CancellationToken cancellationToken = default) => new ValueTask<Response>(_response);
    }

    internal sealed class CompletedArmOperation<T> : ArmOperation<T>
    {
        private readonly Response _response;

        public CompletedArmOperation(T value, Response response)
        {
            Value = value;
            _response = response;
        }

        public override string Id => _response.Headers.RequestId ?? string.Empty;

        public override T Value { get; }

        public override bool HasValue => true;

        public override bool HasCompleted => true;

        public override Response GetRawResponse() => _response;

        public override Response UpdateStatus(CancellationToken cancellationToken = default) => _response;

        public override ValueTask<Response> UpdateStatusAsync(CancellationToken cancellationToken = default) => new ValueTask<Response>(_response);
    }

    // GetIfExists: a 404 gives an answer without value (Value then throws, as in the SDK).
    internal sealed class ArmNullableResponse<T> : NullableResponse<T>
    {
        private readonly T _value;
        private readonly Response _response;

        public ArmNullableResponse(T value, bool hasValue, Response response)
        {
            _value = value;
            HasValue = hasValue;
            _response = response;
        }

        public override bool HasValue { get; }

        public override T Value => HasValue ? _value : throw new InvalidOperationException("The resource does not exist.");

        public override Response GetRawResponse() => _response;
    }
}
