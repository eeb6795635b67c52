// Stand-in for Azure Storage: the account keys (ARM listKeys) and the Azure Files data plane of the shares (directories
// and files are created, listed and deleted as the Files REST API does; file contents are not kept, signatures not checked).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace AzureStandIn;

public partial class Arm
{
    const string StorageAccountType = "Microsoft.Storage/storageAccounts";

    // the account's key, derived from its id
    static IResult ListKeys(JsonObject account) => Reply.Json(new JsonObject
    {
        ["keys"] = new JsonArray(new JsonObject
        {
            ["keyName"] = "key1",
            ["permissions"] = "FULL",
            ["value"] = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(Reply.Str(account["id"]).ToLowerInvariant())))
        })
    });
}

public class Files
{
    // share -> its directories ("a/b/") and files ("a/b/file")
    readonly Dictionary<string, SortedSet<string>> shares = new(StringComparer.OrdinalIgnoreCase);

    // the storage SDK sends x-ms-version, Resource Manager requests do not
    public static bool IsFileRequest(HttpRequest request) => request.Headers.ContainsKey("x-ms-version");

    static string Parent(string entry)
    {
        var trimmed = entry.TrimEnd('/');
        return trimmed.Contains('/') ? trimmed.Substring(0, trimmed.LastIndexOf('/') + 1) : "";
    }

    static IResult Error(int status, string code, string message) => Results.Text(
        new XDocument(new XElement("Error", new XElement("Code", code), new XElement("Message", message))).ToString(), "application/xml", statusCode: status);

    public IResult Handle(HttpRequest request)
    {
        if (!request.Headers.Authorization.ToString().StartsWith("SharedKey "))
        {
            return Error(403, "AuthenticationFailed", "Server failed to authenticate the request.");
        }
        var segments = request.Path.Value.Trim('/').Split('/', 2);
        var path = segments.Length > 1 ? Uri.UnescapeDataString(segments[1]) : "";
        var isDirectory = request.Query["restype"] == "directory";
        var key = isDirectory && path != "" ? path + "/" : path;
        lock (shares)
        {
            // An unknown share is created on first use here, whereas Azure answers 404
            // ShareNotFound.
            if (!shares.TryGetValue(segments[0], out var entries))
            {
                entries = shares[segments[0]] = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            }
            var exists = key == "" || entries.Contains(key);
            switch (request.Method)
            {
                // PUT answers 201 even when the entry already exists or its parent directory does
                // not, whereas Azure answers 409 ResourceAlreadyExists or 404 ParentNotFound.
                case "PUT":
                    entries.Add(key);
                    return Results.StatusCode(201);
                case "DELETE" when !exists:
                case "GET" when !exists:
                    return Error(404, isDirectory ? "ParentNotFound" : "ResourceNotFound", "The specified resource does not exist.");
                case "DELETE" when isDirectory && entries.Any(n => n != key && n.StartsWith(key, StringComparison.OrdinalIgnoreCase)):
                    return Error(409, "DirectoryNotEmpty", "The specified directory is not empty.");
                case "DELETE":
                    entries.Remove(key);
                    return Results.StatusCode(202);
                case "GET" when request.Query["comp"] == "list":
                    var listed = entries.Where(n => Parent(n).Equals(key, StringComparison.OrdinalIgnoreCase)).Select(n => n.EndsWith('/')
                        ? new XElement("Directory", new XElement("Name", n.TrimEnd('/').Split('/').Last()), new XElement("Properties"))
                        : new XElement("File", new XElement("Name", n.Split('/').Last()), new XElement("Properties", new XElement("Content-Length", 0))));
                    var result = new XElement("EnumerationResults", new XAttribute("ServiceEndpoint", $"{request.Scheme}://{request.Host}/"),
                        new XAttribute("ShareName", segments[0]), new XAttribute("DirectoryPath", path), new XElement("Entries", listed), new XElement("NextMarker"));
                    return Results.Text(new XDocument(new XDeclaration("1.0", "utf-8", null), result).ToString(), "application/xml");
            }
            return Error(400, "UnsupportedHttpVerb", "The resource doesn't support the specified HTTP verb.");
        }
    }
}
