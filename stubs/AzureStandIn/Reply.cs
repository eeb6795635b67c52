// Stand-in plumbing shared by all the fakes of Azure: JSON answers (and ARM's error shape), random tokens,
// and the journals in which the stand-in keeps what it was sent (run commands, messages, logs, Teams cards).
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AzureStandIn;

public static class Reply
{
    static readonly JsonSerializerOptions Options = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static IResult Json(JsonNode node, int status = 200) => Results.Text(node == null ? "null" : node.ToJsonString(Options), "application/json", statusCode: status);

    public static IResult Error(int status, string code, string message) => Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }, status);

    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    // The string held by a JSON node, or null when it holds none
    public static string Str(JsonNode node) => node is JsonValue value && value.TryGetValue(out string text) ? text : null;

    // The object under the key, made (and put there) when missing
    public static JsonObject ObjectAt(JsonObject parent, string key)
    {
        if (parent[key] is not JsonObject child)
        {
            child = new JsonObject();
            parent[key] = child;
        }
        return child;
    }

    public static IEnumerable<JsonNode> Items(JsonNode node) => node as JsonArray ?? Enumerable.Empty<JsonNode>();

    // Reads the body as JSON: (null, true) when empty, (null, false) when not JSON
    public static async Task<(JsonNode Body, bool Valid)> ReadJson(HttpRequest request)
    {
        using var reader = new StreamReader(request.Body);
        var text = await reader.ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(text))
        {
            return (null, true);
        }
        try
        {
            return (JsonNode.Parse(text), true);
        }
        catch (JsonException)
        {
            return (null, false);
        }
    }
}

public class Journal
{
    readonly JsonArray items = new();

    public void Add(JsonNode item)
    {
        lock (items)
        {
            items.Add(item);
        }
    }

    public IResult Answer()
    {
        lock (items)
        {
            return Reply.Json(items);
        }
    }
}

public class Journals
{
    public Journal RunCommands { get; } = new();
    public Journal Messages { get; } = new();
    public Journal Logs { get; } = new();
    public Journal Teams { get; } = new();
}
