// Stand-in for Microsoft.Compute: a virtual machine's instance view and power actions, Run Command played plainly as
// the guest would, deleting a VM's NICs and disks marked "Delete" with it, a disk's sku tier, and SAS access to managed disks.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AzureStandIn;

public partial class Arm
{
    const string VirtualMachineType = "Microsoft.Compute/virtualMachines";
    const string ExtensionType = VirtualMachineType + "/extensions";
    const string DiskType = "Microsoft.Compute/disks";
    const string SnapshotType = "Microsoft.Compute/snapshots";

    static readonly Regex WriteOutput = new(@"Write-Output\s+(?:""([^""]*)""|'([^']*)')", RegexOptions.IgnoreCase);
    static readonly Regex WriteError = new(@"(?:\bthrow|Write-Error)\s+(?:""([^""]*)""|'([^']*)')", RegexOptions.IgnoreCase);

    // disk id (lower case) -> its diskState before beginGetAccess
    readonly Dictionary<string, string> diskStatesBeforeSas = new();

    static JsonObject Status(string code, string displayStatus) => new JsonObject { ["code"] = code, ["level"] = "Info", ["displayStatus"] = displayStatus };

    void KeepInstanceView(JsonObject vm, JsonObject existing)
    {
        var properties = Reply.ObjectAt(vm, "properties");
        if (properties["instanceView"] != null)
        {
            return;
        }
        properties["instanceView"] = existing?["properties"]?["instanceView"]?.DeepClone() ?? new JsonObject
        {
            ["statuses"] = new JsonArray(Status("ProvisioningState/succeeded", "Provisioning succeeded"), Status("PowerState/running", "VM running"))
        };
    }

    static JsonArray Statuses(JsonObject vm)
    {
        var instanceView = Reply.ObjectAt(Reply.ObjectAt(vm, "properties"), "instanceView");
        if (instanceView["statuses"] is not JsonArray statuses)
        {
            statuses = new JsonArray();
            instanceView["statuses"] = statuses;
        }
        return statuses;
    }

    static int StatusIndex(JsonArray statuses, string prefix) => statuses.ToList().FindIndex(s => (Reply.Str(s?["code"]) ?? "").StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

    // Replaces the status of the same kind (the part of the code before '/') or adds it
    static void SetStatus(JsonObject vm, string code, string displayStatus)
    {
        var statuses = Statuses(vm);
        var index = StatusIndex(statuses, code.Substring(0, code.IndexOf('/') + 1));
        if (index >= 0)
        {
            statuses[index] = Status(code, displayStatus);
        }
        else
        {
            statuses.Add(Status(code, displayStatus));
        }
    }

    static void RemoveStatus(JsonObject vm, string prefix)
    {
        var statuses = Statuses(vm);
        var index = StatusIndex(statuses, prefix);
        if (index >= 0)
        {
            statuses.RemoveAt(index);
        }
    }

    static string PowerState(JsonObject vm)
    {
        var statuses = Statuses(vm);
        var index = StatusIndex(statuses, "PowerState/");
        return index < 0 ? null : Reply.Str(statuses[index]["code"]).Substring("PowerState/".Length).ToLowerInvariant();
    }

    /// <summary>
    /// Every action takes effect at once and answers 200 with no body, whereas Azure accepts start,
    /// restart, deallocate, powerOff and runCommand as long-running operations and answers them
    /// with 202.
    /// </summary>
    IResult VirtualMachineAction(HttpRequest request, JsonObject vm, string action, JsonNode body)
    {
        switch (action.ToLowerInvariant())
        {
            case "start":
                SetStatus(vm, "PowerState/running", "VM running");
                RemoveStatus(vm, "HibernationState/");
                break;
            case "restart":
                SetStatus(vm, "PowerState/running", "VM running");
                break;
            case "deallocate":
                SetStatus(vm, "PowerState/deallocated", "VM deallocated");
                if (Ids.Same(request.Query["hibernate"].ToString(), "true"))
                {
                    SetStatus(vm, "HibernationState/Hibernated", "VM hibernated");
                }
                break;
            case "poweroff":
                SetStatus(vm, "PowerState/stopped", "VM stopped");
                break;
            case "generalize":
                SetStatus(vm, "OSState/generalized", "VM generalized");
                break;
            case "runcommand":
                return RunCommand(vm, body);
            default:
                return UnknownAction(vm, action);
        }
        return Results.StatusCode(200);
    }

    /// <summary>
    /// No script is executed. Output is only the quoted literals passed to Write-Output, and the
    /// error stream only those passed to Write-Error or throw, whereas Azure runs the script on the
    /// guest and returns what it prints.
    /// </summary>
    IResult RunCommand(JsonObject vm, JsonNode body)
    {
        if (PowerState(vm) != "running")
        {
            return Reply.Error(409, "OperationNotAllowed", "The operation requires the VM to be running");
        }
        var script = body?["script"] as JsonArray ?? new JsonArray();
        journals.RunCommands.Add(new JsonObject
        {
            ["vmId"] = Reply.Str(vm["id"]),
            ["commandId"] = body?["commandId"]?.DeepClone(),
            ["script"] = script.DeepClone(),
            ["parameters"] = body?["parameters"]?.DeepClone() ?? new JsonArray()
        });
        var lines = script.Select(l => l?.ToString() ?? "").SelectMany(l => l.Split('\n')).ToList();
        var stdout = string.Join("\n", lines.SelectMany(l => WriteOutput.Matches(l)).Select(Argument));
        var stderr = string.Join("\n", lines.SelectMany(l => WriteError.Matches(l)).Select(Argument));
        if (lines.Any(l => l.Contains("Stop-Computer", StringComparison.OrdinalIgnoreCase)))
        {
            SetStatus(vm, "PowerState/stopped", "VM stopped");
        }
        var stdoutStatus = Status("ComponentStatus/StdOut/succeeded", "Provisioning succeeded");
        stdoutStatus["message"] = stdout;
        var stderrStatus = Status("ComponentStatus/StdErr/succeeded", "Provisioning succeeded");
        stderrStatus["message"] = stderr;
        return Reply.Json(new JsonObject { ["value"] = new JsonArray(stdoutStatus, stderrStatus) });
    }

    static string Argument(Match match) => match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;

    // As Azure does: NICs and disks whose deleteOption is "Delete" go with the VM
    void DeleteWithVirtualMachine(JsonObject vm)
    {
        var properties = vm["properties"];
        foreach (var nic in Reply.Items(properties?["networkProfile"]?["networkInterfaces"]))
        {
            DeleteIfMarked(nic?["id"], nic?["properties"]?["deleteOption"]);
        }
        var storage = properties?["storageProfile"];
        DeleteIfMarked(storage?["osDisk"]?["managedDisk"]?["id"], storage?["osDisk"]?["deleteOption"]);
        foreach (var disk in Reply.Items(storage?["dataDisks"]))
        {
            DeleteIfMarked(disk?["managedDisk"]?["id"], disk?["deleteOption"]);
        }
    }

    void DeleteIfMarked(JsonNode id, JsonNode deleteOption)
    {
        if (Reply.Str(id) != null && Ids.Same(Reply.Str(deleteOption), "Delete"))
        {
            store.Remove(Ids.Normalize(Reply.Str(id)));
        }
    }

    // Azure reports a managed disk's sku tier, derived from the sku name
    static void FillDiskTier(JsonObject disk)
    {
        var name = Reply.Str(disk["sku"]?["name"]);
        if (name != null && Reply.Str(disk["sku"]["tier"]) == null)
        {
            disk["sku"]["tier"] = name.StartsWith("Premium", StringComparison.OrdinalIgnoreCase) ? "Premium" : name.StartsWith("UltraSSD", StringComparison.OrdinalIgnoreCase) ? "Ultra" : "Standard";
        }
    }

    /// <summary>
    /// The request body is not read, so the access level and durationInSeconds that Azure requires
    /// are ignored. The returned URL points at this host's /standin/blob path with a random sig,
    /// not at a storage blob with a real signature.
    /// </summary>
    IResult DiskAction(HttpRequest request, JsonObject disk, string action)
    {
        var properties = Reply.ObjectAt(disk, "properties");
        var key = Reply.Str(disk["id"]).ToLowerInvariant();
        if (Ids.Same(action, "beginGetAccess"))
        {
            diskStatesBeforeSas.TryAdd(key, Reply.Str(properties["diskState"]));
            properties["diskState"] = "ActiveSAS";
            var sas = $"{request.Scheme}://{request.Host}/standin/blob/{Uri.EscapeDataString(Reply.Str(disk["name"]))}?sig={Reply.NewToken()}";
            return Reply.Json(new JsonObject { ["accessSAS"] = sas });
        }
        if (Ids.Same(action, "endGetAccess"))
        {
            if (diskStatesBeforeSas.Remove(key, out var before))
            {
                properties["diskState"] = before ?? "Unattached";
            }
            else if (Reply.Str(properties["diskState"]) is null or "ActiveSAS")
            {
                properties["diskState"] = "Unattached";
            }
            return Results.StatusCode(200);
        }
        return UnknownAction(disk, action);
    }
}
