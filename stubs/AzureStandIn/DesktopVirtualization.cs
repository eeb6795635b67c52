// Stand-in for Azure Virtual Desktop (Microsoft.DesktopVirtualization): host pool registration tokens, the AVD agent
// that turns a VM extension carrying a valid registration token into a session host, user session counts,
// messages sent to users and disconnects.
using System.Text.Json.Nodes;

namespace AzureStandIn;

public partial class Arm
{
    const string HostPoolType = "Microsoft.DesktopVirtualization/hostPools";
    const string SessionHostType = HostPoolType + "/sessionHosts";
    const string UserSessionType = SessionHostType + "/userSessions";

    // A PUT or PATCH asking registrationTokenOperation "Update" gets a new token
    static void UpdateRegistration(JsonObject hostPool, JsonNode body)
    {
        var asked = body?["properties"]?["registrationInfo"];
        if (!Ids.Same(Reply.Str(asked?["registrationTokenOperation"]), "Update"))
        {
            return;
        }
        var expirationTime = Reply.Str(asked["expirationTime"]) ?? DateTime.UtcNow.AddDays(1).ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        var info = Reply.ObjectAt(Reply.ObjectAt(hostPool, "properties"), "registrationInfo");
        info["token"] = Reply.NewToken();
        info["expirationTime"] = expirationTime;
    }

    static IResult RetrieveRegistrationToken(JsonObject hostPool)
    {
        var info = hostPool["properties"]?["registrationInfo"];
        return Reply.Json(new JsonObject
        {
            ["token"] = Reply.Str(info?["token"]) ?? "",
            ["expirationTime"] = info?["expirationTime"]?.DeepClone()
        });
    }

    // The AVD agent: an extension whose settings carry a host pool's registration token joins the VM to that pool
    void RegisterSessionHost(JsonObject extension)
    {
        var tokens = new List<string>();
        FindTokens(extension["properties"]?["settings"], tokens);
        FindTokens(extension["properties"]?["protectedSettings"], tokens);
        var vmId = Ids.Parent(Ids.Parent(Reply.Str(extension["id"])));
        vmId = Reply.Str(store.Find(vmId)?["id"]) ?? vmId;
        foreach (var token in tokens)
        {
            // Any matching token registers the VM, with no check of expirationTime, whereas
            // Azure's agent fails to register with an expired token.
            var hostPool = store.All.FirstOrDefault(r => IsType(r, HostPoolType) && Reply.Str(r["properties"]?["registrationInfo"]?["token"]) == token);
            if (hostPool == null)
            {
                continue;
            }
            // The session host is named after the VM's resource name, whereas Azure names a
            // session host by the machine's fully qualified domain name.
            var id = Reply.Str(hostPool["id"]) + "/sessionHosts/" + Ids.Name(vmId);
            if (store.Find(id) != null)
            {
                continue;
            }
            store.Save(new JsonObject
            {
                ["id"] = id,
                ["name"] = Ids.Name(id),
                ["type"] = SessionHostType,
                ["properties"] = new JsonObject
                {
                    ["resourceId"] = vmId,
                    ["status"] = "Available",
                    ["allowNewSession"] = true,
                    ["sessions"] = 0,
                    ["assignedUser"] = null,
                    ["provisioningState"] = "Succeeded"
                }
            });
        }
    }

    static void FindTokens(JsonNode node, List<string> tokens)
    {
        if (node is JsonObject obj)
        {
            foreach (var (key, value) in obj)
            {
                var token = Reply.Str(value);
                if (Ids.Same(key, "registrationInfoToken") && !string.IsNullOrEmpty(token))
                {
                    tokens.Add(token);
                }
                FindTokens(value, tokens);
            }
        }
        foreach (var item in Reply.Items(node))
        {
            FindTokens(item, tokens);
        }
    }

    // After a user session comes or goes, the session host counts its sessions anew
    void CountSessions(string userSessionId)
    {
        var hostId = Ids.Parent(Ids.Parent(userSessionId));
        if (store.Find(hostId)?["properties"] is JsonObject properties)
        {
            properties["sessions"] = store.Children(hostId + "/userSessions").Count();
        }
    }

    IResult UserSessionAction(JsonObject session, string action, JsonNode body)
    {
        if (Ids.Same(action, "sendMessage"))
        {
            journals.Messages.Add(new JsonObject
            {
                ["userSessionId"] = Reply.Str(session["id"]),
                ["messageTitle"] = body?["messageTitle"]?.DeepClone(),
                ["messageBody"] = body?["messageBody"]?.DeepClone()
            });
            return Results.StatusCode(200);
        }
        if (Ids.Same(action, "disconnect"))
        {
            Reply.ObjectAt(session, "properties")["sessionState"] = "Disconnected";
            return Results.StatusCode(200);
        }
        return UnknownAction(session, action);
    }
}
