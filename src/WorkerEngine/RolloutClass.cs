using Azure;
using Azure.Core;
using Azure.ResourceManager.Compute;
using Azure.ResourceManager.Network;
using Azure.ResourceManager.Resources;
using HydraShared;
using HydraShared.Entities;
using Microsoft.Extensions.Logging;

namespace WorkerEngine
{
    /// <summary>
    /// The settings and helpers of a rollout of new session hosts into a host pool
    /// </summary>
    public class RolloutClass
    {
        protected AuthenticationEngine.AuthenticationScene _auth;
        protected Correlation _correlation;
        protected ILogger _logger;

        // the host a single rollout works on
        protected string vmName;
        protected Response<ResourceGroupResource> rg;
        protected NetworkInterfaceResource nic;

        public Wvd.HostPoolObj HostPoolObj { get; set; }
        public RolloutConfiguration RolloutSettings { get; set; }
        public string ImageResourceId { get; set; }
        public string SubNetResourceId { get; set; }
        public string VmSizeDefault { get; set; }
        public bool UseSpotInstance { get; set; }
        public string AssignToUsers { get; set; }

        /// <summary>
        /// Level 0 logs as Information, 1 as Warning and any other value as Error; every message is
        /// prefixed with the host pool name.
        /// </summary>
        protected async Task LogStatusAsync(string message, int level, Exception exception)
        {
            _logger.Log(level == 0 ? LogLevel.Information : level == 1 ? LogLevel.Warning : LogLevel.Error, exception, "{HostPool}: {Message}", HostPoolObj?.HostPoolV2Obj?.Name, message);
        }

        /// <summary>
        /// The next free VM names of the pool's naming (prefix-number), unused by the scene's session hosts and the VMs of the pool's resource group
        /// </summary>
        public async Task<List<string>> GetNamesForVmsAsync(Wvd wvdScene, int count, Correlation correlation)
        {
            // A null or empty prefix falls back to the host pool's name.
            var prefix = string.IsNullOrEmpty(RolloutSettings.VmNamePrefix) ? HostPoolObj.HostPoolV2Obj.Name : RolloutSettings.VmNamePrefix;
            // Taken names come from the session hosts of every pool in the scene and are compared
            // ignoring case; a host with no VM id adds an empty name.
            var used = new HashSet<string>(wvdScene.HostPoolsObj.SelectMany(n => n.SessionHostsObj).Select(n => Tools.Az.GetPartOfId(n.VmResourceId ?? "", 8)), StringComparer.OrdinalIgnoreCase);
            var client = await _auth.GetAzResArmClientAsync(correlation);
            await foreach (var vm in client.GetResourceGroupResource(new ResourceIdentifier(Tools.Az.GetPartsOfId(HostPoolObj.HostPoolV2Obj.Id, 4))).GetVirtualMachines().GetAllAsync())
                used.Add(vm.Data.Name);

            var names = new List<string>();
            // Numbering starts at 0 and fills gaps. With pool-0 and pool-2 taken, a count of 2
            // gives pool-1 and pool-3. Nothing is reserved, so two calls made before the VMs exist
            // return the same names.
            for (var i = 0; names.Count < count; i++)
                if (!used.Contains($"{prefix}-{i}"))
                    names.Add($"{prefix}-{i}");
            return names;
        }

        /// <summary>
        /// The newest version of an Azure Compute gallery image definition (not excluded from latest), or the image as given
        /// </summary>
        public async Task<string> GetNewestImageId(string imageResourceId, bool includeExcludedFromLatest, bool isHciProvider, Correlation correlation)
        {
            // Anything other than an image definition in a compute gallery is returned unchanged,
            // including an image version id.
            if (isHciProvider || string.IsNullOrEmpty(imageResourceId) || !imageResourceId.TrimEnd('/').Split('/')[^2].Equals("images", StringComparison.OrdinalIgnoreCase) ||
                !imageResourceId.Contains("/galleries/", StringComparison.OrdinalIgnoreCase))
                return imageResourceId;

            var client = await _auth.GetAzResArmClientAsync(correlation);
            // Versions compare numerically, so 1.0.10 beats 1.0.9. Names that don't parse are
            // skipped, and if no version qualifies, the definition id itself is returned.
            var newest = (Version: new Version(), Id: imageResourceId);
            await foreach (var version in client.GetGalleryImageResource(new ResourceIdentifier(imageResourceId)).GetGalleryImageVersions().GetAllAsync())
                if ((includeExcludedFromLatest || version.Data.PublishingProfile?.IsExcludedFromLatest != true) && Version.TryParse(version.Data.Name, out var number) && number > newest.Version)
                    newest = (number, version.Id.ToString());
            return newest.Id;
        }
    }
}
