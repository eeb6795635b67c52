// Stand-in for Azure Resource Graph: answers a KQL query from the stored resources. It reads only the type
// (type == / =~ "x") and a few where-clauses joined with "and"; project, extend, order by and the rest are ignored.
// Rows come in pages of ResourceGraphPageSize (1000, as Azure's) with a $skipToken to the next page.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AzureStandIn;

public partial class Arm
{
    static Regex Clause(string pattern)
    {
        // {k} and {v} stand for a quoted string, "..." or '...', captured as group k or v
        pattern = pattern.Replace("{k}", Quoted("k")).Replace("{v}", Quoted("v"));
        return new Regex(pattern, RegexOptions.IgnoreCase);
    }

    static string Quoted(string group) => $@"(?:""(?<{group}>[^""]*)""|'(?<{group}>[^']*)')";

    static readonly Regex TypeIs = Clause(@"(?<![\w.])type\s*(?:==|=~)\s*{v}");
    static readonly Regex IdStartsWith = Clause(@"(?<![\w.])id\s+startswith\s+{v}");
    static readonly Regex NotIdIs = Clause(@"not\s*\(\s*id\s*=~\s*{v}\s*\)");
    static readonly Regex NameIsNot = Clause(@"(?<![\w.])name\s*!=\s*{v}");
    static readonly Regex TagIs = Clause(@"(?<![\w.])tags\s*\[\s*{k}\s*\]\s*=~\s*{v}");
    static readonly Regex HasTag = Clause(@"not\s*\(\s*isnull\s*\(\s*tags\s*\[\s*{k}\s*\]\s*\)\s*\)");
    static readonly Regex ExtendedLocationIs = Clause(@"extendedLocation\.name\s*=~\s*{v}");
    static readonly Regex SubscriptionIs = Clause(@"(?<![\w.])subscriptionId\s*(?:==|=~)\s*{v}");

    IResult QueryResourceGraph(JsonNode body)
    {
        var query = Reply.Str(body?["query"]) ?? "";
        var types = TypeIs.Matches(query).Select(m => m.Groups["v"].Value).ToList();
        // A query with no type clause is refused here, while Resource Graph itself runs such a
        // query over all resource types.
        if (types.Count == 0)
        {
            return Reply.Error(400, "BadRequest", "Please provide a query that names a resource type (type == \"...\").");
        }
        var subscriptions = Reply.Items(body?["subscriptions"]).Select(s => Reply.Str(s)).Where(s => s != null).ToList();
        var filters = new List<Func<JsonObject, bool>>
        {
            r => types.Any(t => IsType(r, t)),
            r => subscriptions.Count == 0 || subscriptions.Any(s => Ids.Same(s, Ids.SubscriptionOf(Reply.Str(r["id"]))))
        };
        var clauses = new (Regex Clause, Func<Match, Func<JsonObject, bool>> Filter)[]
        {
            (IdStartsWith, m => r => Reply.Str(r["id"]).StartsWith(m.Groups["v"].Value, StringComparison.OrdinalIgnoreCase)),
            (NotIdIs, m => r => !Ids.Same(Reply.Str(r["id"]), m.Groups["v"].Value)),
            (NameIsNot, m => r => Reply.Str(r["name"]) != m.Groups["v"].Value),
            (TagIs, m => r => Ids.Same(Tag(r, m.Groups["k"].Value), m.Groups["v"].Value)),
            (HasTag, m => r => Tag(r, m.Groups["k"].Value) != null),
            (ExtendedLocationIs, m => r => Ids.Same(Reply.Str(r["extendedLocation"]?["name"]), m.Groups["v"].Value)),
            (SubscriptionIs, m => r => Ids.Same(Ids.SubscriptionOf(Reply.Str(r["id"])), m.Groups["v"].Value))
        };
        foreach (var (clause, filter) in clauses)
        {
            filters.AddRange(clause.Matches(query).Select(filter));
        }
        var rows = store.All.Where(r => filters.All(f => f(r))).Select(Row).ToArray();
        var skip = int.TryParse(Reply.Str(body?["options"]?["$skipToken"]), out var token) ? token : 0;
        var page = rows.Skip(skip).Take(pageSize).ToArray();
        var answer = new JsonObject
        {
            ["totalRecords"] = rows.Length,
            ["count"] = page.Length,
            ["resultTruncated"] = "false",
            ["data"] = new JsonArray(page)
        };
        if (skip + page.Length < rows.Length)
        {
            // The skip token is the decimal row offset of the next page, while Resource Graph's
            // token is opaque. For example, with 2500 rows and pages of 1000, the token "1000"
            // leads to a second page whose token is "2000".
            answer["$skipToken"] = (skip + page.Length).ToString();
        }
        return Reply.Json(answer);
    }

    static string Tag(JsonObject resource, string key)
    {
        if (resource["tags"] is not JsonObject tags)
        {
            return null;
        }
        var found = tags.FirstOrDefault(t => Ids.Same(t.Key, key));
        return found.Key == null ? null : found.Value?.ToString() ?? "";
    }

    /// <summary>
    /// Rows hold only these columns, whatever the query projects, and leave out columns such as
    /// tenantId, kind and sku that Resource Graph returns.
    /// </summary>
    static JsonNode Row(JsonObject resource)
    {
        var id = Reply.Str(resource["id"]);
        return new JsonObject
        {
            ["id"] = id,
            ["name"] = resource["name"]?.DeepClone(),
            ["type"] = resource["type"]?.DeepClone(),
            ["location"] = resource["location"]?.DeepClone(),
            ["tags"] = resource["tags"]?.DeepClone(),
            ["extendedLocation"] = resource["extendedLocation"]?.DeepClone(),
            ["properties"] = resource["properties"]?.DeepClone(),
            ["subscriptionId"] = Ids.SubscriptionOf(id),
            ["resourceGroup"] = Ids.ResourceGroupOf(id)
        };
    }
}
