// Stand-in for Microsoft Entra ID: the client-credentials token endpoint for the service principals listed in
// appsettings.json ("ServicePrincipals"), and the check that an ARM request carries a bearer token issued here.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace AzureStandIn;

public class ServicePrincipal
{
    public string TenantId { get; set; }
    public string ClientId { get; set; }
    public string ClientSecret { get; set; }
}

public class Identity
{
    readonly List<ServicePrincipal> principals;
    readonly ConcurrentDictionary<string, DateTimeOffset> tokens = new();

    public Identity(IConfiguration configuration)
    {
        principals = configuration.GetSection("ServicePrincipals").Get<List<ServicePrincipal>>() ?? new List<ServicePrincipal>();
    }

    public async Task<IResult> IssueToken(string tenant, HttpRequest request)
    {
        var form = request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty;
        var clientId = form["client_id"].ToString();
        var secret = form["client_secret"].ToString();
        // grant_type and scope are never read, and any mismatch, including an unknown tenant or
        // app, gets the invalid-secret error, while Entra ID requires grant_type and reports
        // unknown tenants or apps with other codes.
        var known = principals.Any(p =>
            string.Equals(p.TenantId, tenant, StringComparison.OrdinalIgnoreCase)
            && string.Equals(p.ClientId, clientId, StringComparison.OrdinalIgnoreCase)
            && p.ClientSecret == secret);
        if (!known)
        {
            return Reply.Json(new JsonObject
            {
                ["error"] = "invalid_client",
                ["error_description"] = $"AADSTS7000215: Invalid client secret provided for app '{clientId}' in tenant '{tenant}'.",
                ["error_codes"] = new JsonArray(7000215)
            }, 401);
        }
        var token = Reply.NewToken();
        tokens[token] = DateTimeOffset.UtcNow.AddSeconds(3600);
        return Reply.Json(new JsonObject
        {
            ["token_type"] = "Bearer",
            ["expires_in"] = 3600,
            ["ext_expires_in"] = 3600,
            ["access_token"] = token
        });
    }

    public bool IsAuthorized(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        return tokens.TryGetValue(header.Substring(7).Trim(), out var expires) && expires > DateTimeOffset.UtcNow;
    }
}
