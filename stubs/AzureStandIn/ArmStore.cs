// Stand-in for Azure Resource Manager's memory: the resources the tests PUT, kept as JSON objects under their
// lower-cased ids in insertion order, and the helpers that read ARM resource ids (type, parent, resource or collection).
using System.Text.Json.Nodes;

namespace AzureStandIn;

public class ArmStore
{
    readonly OrderedDictionary<string, JsonObject> resources = new();

    // Callers hold this lock for every read and write
    public object Sync { get; } = new();

    public IEnumerable<JsonObject> All => resources.Values;

    public JsonObject Find(string id) => resources.TryGetValue(id.ToLowerInvariant(), out var resource) ? resource : null;

    public void Save(JsonObject resource)
    {
        resources[Reply.Str(resource["id"]).ToLowerInvariant()] = resource;
    }

    // Removes the resource and everything below it
    public void Remove(string id)
    {
        var key = id.ToLowerInvariant();
        foreach (var gone in resources.Keys.Where(k => k == key || k.StartsWith(key + "/")).ToList())
        {
            resources.Remove(gone);
        }
    }

    // The resources directly in a collection: their id minus its last segment is the collection path
    public IEnumerable<JsonObject> Children(string collection) => All.Where(r => string.Equals(Ids.Parent(Reply.Str(r["id"])), collection, StringComparison.OrdinalIgnoreCase));
}

public static class Ids
{
    public static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    public static string[] Segments(string id) => id.Split('/', StringSplitOptions.RemoveEmptyEntries);

    static readonly string[] Keywords = { "subscriptions", "resourceGroups", "providers" };

    // "providers" is a keyword only where a type name could stand: at an even index, followed by a namespace
    static IEnumerable<int> ProvidersAt(string[] segments)
    {
        return Enumerable.Range(0, segments.Length).Where(i => i % 2 == 0 && i + 1 < segments.Length && Same(segments[i], "providers"));
    }

    // Spells the keywords as ARM answers them, e.g. resourcegroups -> resourceGroups
    public static string Normalize(string path)
    {
        var segments = Segments(path);
        for (var i = 0; i < segments.Length; i += 2)
        {
            segments[i] = Keywords.FirstOrDefault(k => Same(k, segments[i])) ?? segments[i];
        }
        return "/" + string.Join("/", segments);
    }

    // Dropping every providers/{namespace} pair, an even count of segments is a resource, an odd one a collection
    public static bool IsResource(string path)
    {
        var segments = Segments(path);
        var count = segments.Length - 2 * ProvidersAt(segments).Count();
        return count > 0 && count % 2 == 0;
    }

    public static string Parent(string id)
    {
        var slash = id.LastIndexOf('/');
        return slash < 0 ? "" : id.Substring(0, slash);
    }

    public static string Name(string id) => id.Substring(id.LastIndexOf('/') + 1);

    // "Microsoft.Compute/virtualMachines/extensions", "Microsoft.Resources/resourceGroups"; null for top-level ids
    public static string TypeOf(string id)
    {
        var segments = Segments(id);
        var start = ProvidersAt(segments).DefaultIfEmpty(-1).Last();
        if (start < 0)
        {
            return segments.Length <= 2 ? null : "Microsoft.Resources/" + string.Join("/", segments.Where((s, i) => i >= 2 && i % 2 == 0));
        }
        return segments[start + 1] + "/" + string.Join("/", segments.Where((s, i) => i >= start + 2 && (i - start) % 2 == 0));
    }

    public static string SubscriptionOf(string id)
    {
        var segments = Segments(id);
        return segments.Length >= 2 && Same(segments[0], "subscriptions") ? segments[1] : null;
    }

    public static string ResourceGroupOf(string id)
    {
        var segments = Segments(id);
        return segments.Length >= 4 && Same(segments[0], "subscriptions") && Same(segments[2], "resourceGroups") ? segments[3] : null;
    }
}
