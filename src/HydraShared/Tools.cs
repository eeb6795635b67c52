using Azure;
using Azure.ResourceManager;
using Azure.ResourceManager.Compute;
using HydraShared.Entities;
using Microsoft.Azure.Management.ResourceManager.Fluent;

namespace HydraShared
{
    /// <summary>
    /// Helpers shared by the engines: Base64 text encoding, Azure resource id parsing, Azure
    /// environments, VM power state and schedule times.
    /// </summary>
    public static class Tools
    {
        public static string EncodeTo64(string value)
        {
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value));
        }

        /// <summary>
        /// Helpers for Azure resource ids and environments
        /// </summary>
        public static class Az
        {
            /// <summary>
            /// A segment of a resource id: 2 = subscription, 4 = resource group, 8 = resource name, 10 = child name
            /// </summary>
            public static string GetPartOfId(string resourceId, int part)
            {
                var parts = resourceId.Split('/');
                // Splitting a leading "/" gives an empty segment 0, so
                // "/subscriptions/s1/resourceGroups/rg1/providers/P/galleries/g1/images/d1" gives
                // 2 = "s1", 4 = "rg1", 8 = "g1", 10 = "d1". An index past the end returns null
                // instead of throwing.
                return part < parts.Length ? parts[part] : null;
            }

            /// <summary>
            /// The resource id up to its n-th segment, e.g. 4 = the resource group id
            /// </summary>
            public static string GetPartsOfId(string resourceId, int parts)
            {
                // Take(parts + 1) keeps the empty segment 0, so the result keeps the leading "/":
                // parts 4 gives "/subscriptions/s1/resourceGroups/rg1". A count beyond the id
                // returns the whole id.
                return string.Join("/", resourceId.Split('/').Take(parts + 1));
            }

            public static string GetSubscriptionFromId(string resourceId)
            {
                return GetPartOfId(resourceId, 2);
            }

            public static string GetResourceGroupFromId(string resourceId)
            {
                return GetPartOfId(resourceId, 4);
            }

            public static string GetVnetIdFormSubNetId(string subnetResourceId)
            {
                // A subnet id ends ".../virtualNetworks/vnet1/subnets/sn1"; segments 0 to 8 stop
                // at the network name.
                return GetPartsOfId(subnetResourceId, 8);
            }

            /// <summary>
            /// Azure's environments by their names; other names are defined in the settings (section AzureEnvironments)
            /// </summary>
            public static AzureEnvironment GetAzureEnvironmentFromName(string name)
            {
                // Null or empty falls back to the global cloud, so callers without a configured
                // environment get the public endpoints.
                if (string.IsNullOrEmpty(name))
                    return AzureEnvironment.AzureGlobalCloud;
                var known = AzureEnvironment.FromName(name);
                if (known != null)
                    return known;
                // With no AzureEnvironments section configured, every name the library does not
                // know ends in the ArgumentException. Keys missing from a found section leave
                // those endpoints null.
                var section = Config.AzureEnvironments?.GetSection(name);
                if (section == null || !section.Exists())
                    throw new ArgumentException($"Unknown Azure environment: {name}");
                return new AzureEnvironment
                {
                    Name = name,
                    AuthenticationEndpoint = section["AuthenticationEndpoint"],
                    ResourceManagerEndpoint = section["ResourceManagerEndpoint"],
                    ManagementEndpoint = section["ManagementEndpoint"],
                    GraphEndpoint = section["GraphEndpoint"],
                    StorageEndpointSuffix = section["StorageEndpointSuffix"]
                };
            }

            /// <summary>
            /// The power state of a VM from its instance view, given as response, or as resource id with a client
            /// </summary>
            public static async Task<AzureVmPowerState> GetPowerStateArmAsync((Response<VirtualMachineResource> vmArm, string vmResourceId, ArmClient armClient) vm, Correlation correlation)
            {
                // An already fetched response is used as is. Otherwise the id and the client must
                // both be given.
                var resource = vm.vmArm?.Value ?? vm.armClient.GetVirtualMachineResource(new Azure.Core.ResourceIdentifier(vm.vmResourceId));
                var instanceView = await resource.InstanceViewAsync();
                // Statuses carry codes such as "PowerState/deallocated"; the first one with that
                // prefix decides.
                var code = instanceView.Value.Statuses.FirstOrDefault(n => n.Code.StartsWith("PowerState/"))?.Code;
                // No power status, or a suffix not listed here, gives Unknown.
                return code?.Substring("PowerState/".Length) switch
                {
                    "running" => AzureVmPowerState.Running,
                    "starting" => AzureVmPowerState.Starting,
                    "stopping" => AzureVmPowerState.Stopping,
                    "stopped" => AzureVmPowerState.Stopped,
                    "deallocating" => AzureVmPowerState.Deallocating,
                    "deallocated" => AzureVmPowerState.Deallocated,
                    _ => AzureVmPowerState.Unknown
                };
            }
        }

        /// <summary>
        /// Schedule calculations
        /// </summary>
        public static class Time
        {
            /// <summary>
            /// The next run on the weekday at the time, after now and within the dates (DateTime.MinValue if there is none).
            /// repeatWeek: every n-th week counted from the week of dateStart; repeatMonth: only the n-th of the weekday in a month (5 = the last).
            /// </summary>
            public static DateTime ScheduleNextRunTime(DateTime nowUtc, DateTime dateStart, DateTime dateEnd, DayOfWeek day, int repeatMonth, int repeatWeek, TimeSpan timeFrom)
            {
                // Counting starts at the later of today and dateStart, both as dates, so the time
                // of day only matters through the checks in the loop.
                var from = nowUtc.Date > dateStart.Date ? nowUtc.Date : dateStart.Date;
                // Moves forward to the requested weekday, 0 to 6 days, then adds the time: from a
                // Wednesday (3) to a Monday (1) is (1 - 3 + 7) % 7 = 5 days.
                var next = from.AddDays(((int)day - (int)from.DayOfWeek + 7) % 7) + timeFrom;
                // The Sunday on or before dateStart; repeatWeek counts whole weeks from here.
                var firstWeek = dateStart.Date.AddDays(-(int)dateStart.DayOfWeek);
                // Steps one week at a time for at most 520 weeks (about ten years), so a filter
                // that never matches still ends.
                for (var i = 0; i < 520; i++, next = next.AddDays(7))
                {
                    // DateTime.MinValue as dateEnd means no end date. The comparison uses dates
                    // only, so a run on the end date still counts.
                    if (dateEnd > DateTime.MinValue && next.Date > dateEnd.Date)
                        break;
                    // Skips a candidate that has passed or lies before dateStart's own time on the
                    // start day.
                    if (next <= nowUtc || next < dateStart)
                        continue;
                    // With repeatWeek 2, only weeks 0, 2, 4 … after firstWeek qualify.
                    if (repeatWeek > 1 && ((next.Date - firstWeek).Days / 7) % repeatWeek != 0)
                        continue;
                    // The n-th occurrence in the month comes from the day number: day 15 gives (15
                    // - 1) / 7 + 1 = 3.
                    if (repeatMonth > 0 && repeatMonth < 5 && (next.Day - 1) / 7 + 1 != repeatMonth)
                        continue;
                    // The last occurrence is the one where seven days later already falls in the
                    // next month.
                    if (repeatMonth >= 5 && next.AddDays(7).Month == next.Month)
                        continue;
                    return next;
                }
                return DateTime.MinValue;
            }
        }
    }
}
