// Stand-in for Azure Resource Manager: a generic store answering PUT/GET/PATCH/DELETE, lists and POST actions, all
// synchronously (no long-running-operation headers), and provider discovery (the SDK's source of api versions).
// Type-specific behaviour is in the other partial files.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AzureStandIn;

public partial class Arm
{
    const string ApiVersion = "2024-04-03";
    static readonly Regex ProviderPath = new(@"^(?:/subscriptions/([^/]+))?/providers(?:/([^/]+))?$", RegexOptions.IgnoreCase);

    readonly ArmStore store = new();
    readonly Identity identity;
    readonly Journals journals;
    readonly int pageSize;

    public Arm(Identity identity, Journals journals, int pageSize)
    {
        this.identity = identity;
        this.journals = journals;
        this.pageSize = pageSize;
    }

    /// <summary>
    /// The api-version query parameter is never read, so requests without it succeed here, while
    /// ARM refuses them with 400 MissingApiVersionParameter.
    /// </summary>
    public async Task<IResult> Handle(HttpRequest request)
    {
        if (!identity.IsAuthorized(request))
        {
            return Reply.Error(401, "AuthenticationFailed", "Authentication failed. The 'Authorization' header is missing or its bearer token is unknown.");
        }
        var (body, valid) = await Reply.ReadJson(request);
        if (!valid)
        {
            return Reply.Error(400, "InvalidRequestContent", "The request content was invalid and could not be deserialized.");
        }
        var path = Ids.Normalize(request.Path.Value);
        lock (store.Sync)
        {
            return Dispatch(request, path, body);
        }
    }

    IResult Dispatch(HttpRequest request, string path, JsonNode body)
    {
        var method = request.Method.ToUpperInvariant();
        if (method == "POST" && Ids.Same(path, "/providers/Microsoft.ResourceGraph/resources"))
        {
            return QueryResourceGraph(body);
        }
        var provider = ProviderPath.Match(path);
        if (provider.Success)
        {
            // A POST to a provider, such as ARM's register action, gets 405 here, because every
            // listed namespace already counts as registered.
            return method == "GET" ? Providers(provider.Groups[1].Value, provider.Groups[2].Value) : MethodNotAllowed(method);
        }
        if (Ids.IsResource(path))
        {
            return method switch
            {
                "GET" => Get(path),
                "PUT" => Put(path, body),
                "PATCH" => Patch(path, body),
                "DELETE" => Delete(path),
                _ => MethodNotAllowed(method)
            };
        }
        var parent = Ids.Parent(path);
        var last = Ids.Name(path);
        if (method == "GET")
        {
            var vm = store.Find(parent);
            return Ids.Same(last, "instanceView") && IsType(vm, VirtualMachineType) ? Reply.Json(vm["properties"]?["instanceView"]) : List(path);
        }
        return method == "POST" ? Act(request, parent, last, body) : MethodNotAllowed(method);
    }

    static bool IsType(JsonObject resource, string type) => resource != null && Ids.Same(Reply.Str(resource["type"]), type);

    static IResult NotFound(string id) => Reply.Error(404, "ResourceNotFound", $"The Resource '{id}' was not found.");

    static IResult NotAnObject() => Reply.Error(400, "InvalidRequestContent", "The request content must be a JSON object.");

    static IResult MethodNotAllowed(string method) => Reply.Error(405, "MethodNotAllowed", $"The HTTP method '{method}' is not supported here.");

    IResult Get(string path)
    {
        var resource = store.Find(path);
        return resource == null ? NotFound(path) : Reply.Json(resource);
    }

    IResult List(string path)
    {
        var segments = Ids.Segments(path);
        IEnumerable<JsonObject> items;
        if (segments.Length == 5 && segments[0] == "subscriptions" && segments[2] == "providers")
        {
            // e.g. /subscriptions/s/providers/Microsoft.Compute/virtualMachines: every one of that type in the subscription
            var type = segments[3] + "/" + segments[4];
            items = store.All.Where(r => IsType(r, type) && Ids.Same(Ids.SubscriptionOf(Reply.Str(r["id"])), segments[1]));
        }
        else
        {
            items = store.Children(path);
        }
        // All matching resources come back in one answer with no nextLink, whatever their count,
        // while ARM may split a list into pages linked by nextLink.
        return Reply.Json(new JsonObject { ["value"] = new JsonArray(items.Select(r => r.DeepClone()).ToArray()) });
    }

    IResult Put(string path, JsonNode body)
    {
        if (body != null && body is not JsonObject)
        {
            return NotAnObject();
        }
        // A missing body gives an empty resource, and no field such as location is checked, while
        // ARM validates the body against the resource type.
        var resource = body as JsonObject ?? new JsonObject();
        var existing = store.Find(path);
        var id = existing != null ? Reply.Str(existing["id"]) : path;
        Stamp(resource, id);
        if (IsType(resource, VirtualMachineType))
        {
            KeepInstanceView(resource, existing);
        }
        if (IsType(resource, DiskType))
        {
            FillDiskTier(resource);
        }
        if (IsType(resource, HostPoolType))
        {
            UpdateRegistration(resource, resource);
        }
        store.Save(resource);
        if (IsType(resource, ExtensionType))
        {
            RegisterSessionHost(resource);
        }
        if (IsType(resource, UserSessionType))
        {
            CountSessions(id);
        }
        return Reply.Json(resource, existing == null ? 201 : 200);
    }

    IResult Patch(string path, JsonNode body)
    {
        var resource = store.Find(path);
        if (resource == null)
        {
            return NotFound(path);
        }
        if (body != null && body is not JsonObject)
        {
            return NotAnObject();
        }
        var id = Reply.Str(resource["id"]);
        if (body is JsonObject patch)
        {
            Merge(resource, patch);
        }
        Stamp(resource, id);
        if (IsType(resource, HostPoolType))
        {
            UpdateRegistration(resource, body);
        }
        return Reply.Json(resource);
    }

    IResult Delete(string path)
    {
        var resource = store.Find(path);
        if (resource == null)
        {
            return Results.StatusCode(204);
        }
        var id = Reply.Str(resource["id"]);
        if (IsType(resource, VirtualMachineType))
        {
            DeleteWithVirtualMachine(resource);
        }
        store.Remove(id);
        if (IsType(resource, UserSessionType))
        {
            CountSessions(id);
        }
        return Results.StatusCode(200);
    }

    IResult Act(HttpRequest request, string path, string action, JsonNode body)
    {
        var target = store.Find(path);
        if (target == null)
        {
            return NotFound(path);
        }
        if (IsType(target, VirtualMachineType))
        {
            return VirtualMachineAction(request, target, action, body);
        }
        if (IsType(target, DiskType) || IsType(target, SnapshotType))
        {
            return DiskAction(request, target, action);
        }
        if (IsType(target, HostPoolType) && Ids.Same(action, "retrieveRegistrationToken"))
        {
            return RetrieveRegistrationToken(target);
        }
        if (IsType(target, UserSessionType))
        {
            return UserSessionAction(target, action, body);
        }
        if (IsType(target, StorageAccountType) && Ids.Same(action, "listKeys"))
        {
            return ListKeys(target);
        }
        return UnknownAction(target, action);
    }

    static IResult UnknownAction(JsonObject target, string action) => Reply.Error(400, "InvalidResourceOperation", $"The action '{action}' is not supported on resource type '{Reply.Str(target["type"])}'.");

    // Fills what ARM fills: id, name, type, and a terminal provisioning state
    static void Stamp(JsonObject resource, string id)
    {
        var name = Ids.Name(id);
        var type = Ids.TypeOf(id);
        resource["id"] = id;
        // a usage's name is an object (value, localizedValue); every other name is the id's last segment
        if (resource["name"] is not JsonObject)
        {
            resource["name"] = name;
        }
        if (type != null)
        {
            resource["type"] = type;
        }
        else if (Ids.SubscriptionOf(id) != null)
        {
            resource["subscriptionId"] ??= name;
            resource["state"] ??= "Enabled";
        }
        else
        {
            resource["tenantId"] ??= name;
        }
        Reply.ObjectAt(resource, "properties")["provisioningState"] = "Succeeded";
    }

    static void Merge(JsonObject target, JsonObject patch)
    {
        foreach (var (key, value) in patch.ToList())
        {
            if (target[key] is JsonObject inner && value is JsonObject innerPatch)
            {
                Merge(inner, innerPatch);
            }
            else
            {
                target[key] = value?.DeepClone();
            }
        }
    }

    IResult Providers(string subscription, string ns)
    {
        var prefix = string.IsNullOrEmpty(subscription) ? "" : "/subscriptions/" + subscription;
        // Only the namespaces of stored resources are listed, and each one is marked Registered,
        // while ARM lists every namespace available to the subscription together with its real
        // state.
        var namespaces = StoredTypes().Select(t => t.Split('/')[0]).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (!string.IsNullOrEmpty(ns))
        {
            return Reply.Json(Provider(prefix, namespaces.FirstOrDefault(n => Ids.Same(n, ns)) ?? ns));
        }
        return Reply.Json(new JsonObject { ["value"] = new JsonArray(namespaces.Select(n => (JsonNode)Provider(prefix, n)).ToArray()) });
    }

    JsonObject Provider(string prefix, string ns)
    {
        var types = StoredTypes()
            .Where(t => t.StartsWith(ns + "/", StringComparison.OrdinalIgnoreCase))
            .Select(t => t.Substring(ns.Length + 1))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        return new JsonObject
        {
            ["id"] = prefix + "/providers/" + ns,
            ["namespace"] = ns,
            ["registrationState"] = "Registered",
            ["resourceTypes"] = new JsonArray(types.Select(t => (JsonNode)new JsonObject
            {
                // Every type gets the single fixed api version and no locations, while ARM lists
                // each type's own versions and regions.
                ["resourceType"] = t,
                ["locations"] = new JsonArray(),
                ["apiVersions"] = new JsonArray(ApiVersion)
            }).ToArray())
        };
    }

    IEnumerable<string> StoredTypes() => store.All.Select(r => Reply.Str(r["type"])).Where(t => t != null && t.Contains('/'));
}
