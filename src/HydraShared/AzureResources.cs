/*
 * Reads and changes Azure resources outside AVD through the Resource Manager client of an
 * authentication scene: file share quotas and usage, gallery image versions captured from a VM,
 * and the free VM quota of a region. Each method first asks its scene for an ARM client, then
 * works with single calls or paged enumerations. FileShareQuotaSet and the gallery capture catch
 * every exception, log it and return false or null. The other methods let exceptions reach the
 * caller, except request failures in the usage reader when throwOnError is false. QuotaHandling
 * keeps a local dictionary of free cores that it lowers as it assigns VMs to a size.
 */
using System.Collections.Concurrent;
using Azure;
using Azure.Core;
using Azure.ResourceManager.Compute;
using Azure.ResourceManager.Compute.Models;
using Azure.ResourceManager.Storage;
using HydraShared.Entities;
using Microsoft.Extensions.Logging;

namespace HydraShared
{
    /// <summary>
    /// Work on Azure resources that are no AVD objects: file shares, images, quotas
    /// </summary>
    public static class AzureResources
    {
        /// <summary>
        /// Updates only ShareQuota of the share. newQuota is in GByte and is cast to int, so it has
        /// to fit into an int. Any exception, including a failed client creation, is logged as a
        /// warning and turns into false.
        /// </summary>
        public static async Task<bool> FileShareQuotaSet(string fileShareResourceId, long newQuota, AuthenticationEngine.AuthenticationScene scene, ILogger logger, Correlation correlation)
        {
            try
            {
                var client = await scene.GetAzResArmClientAsync(correlation);
                await client.GetFileShareResource(new ResourceIdentifier(fileShareResourceId)).UpdateAsync(new FileShareData { ShareQuota = (int)newQuota });
                return true;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Setting the quota of {Share} to {Quota} GByte failed: {Message}", fileShareResourceId, newQuota, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The file shares of a storage account (or only the named one) with quota and usage
        /// </summary>
        public static async Task<List<StorageAccountFileShare>> FileSharesAsync(string storageAccountResourceId, string shareName, AuthenticationEngine.AuthenticationScene scene, ILogger logger)
        {
            // No correlation is passed to the client here, and no exception is caught.
            var client = await scene.GetAzResArmClientAsync();
            var shares = client.GetStorageAccountResource(new ResourceIdentifier(storageAccountResourceId)).GetFileService().GetFileShares();
            var result = new List<StorageAccountFileShare>();
            // The list call carries no usage, so each matching share is fetched once more with the
            // stats expansion, one extra call per share. With a name given, the list is still
            // enumerated to its end.
            await foreach (var share in shares.GetAllAsync())
            {
                // A null shareName keeps every share; a given name is compared with case.
                if (shareName != null && share.Data.Name != shareName)
                    continue;
                var withStats = await shares.GetAsync(share.Data.Name, "stats");
                // Missing quota or usage values become 0.
                result.Add(new StorageAccountFileShare
                {
                    Id = withStats.Value.Id.ToString(),
                    Name = withStats.Value.Data.Name,
                    Properties = new StorageAccountFileShareProperties { ShareQuota = withStats.Value.Data.ShareQuota ?? 0, ShareUsageBytes = withStats.Value.Data.ShareUsageBytes ?? 0 }
                });
            }
            return result;
        }

        /// <summary>
        /// Quota and usage of the file shares, read with the scenes that can see them
        /// </summary>
        public static async Task<ConcurrentBag<AzResStorageAccountShareUsage>> GetStorageAccountShareUsagesAsync(List<Guid> scenes, List<string> resourceIds, bool throwOnError, bool parallel, ILogger logger)
        {
            // A ConcurrentBag because ReadSceneAsync may run for several scenes at once, and all
            // of them add to it.
            var usages = new ConcurrentBag<AzResStorageAccountShareUsage>();
            // Reads every resource id with one scene's client. A RequestFailedException is only
            // logged when throwOnError is false. Otherwise it ends this scene and, through
            // Task.WhenAll or the loop, the whole call. Other exception types always propagate.
            async Task ReadSceneAsync(AuthenticationEngine.AuthenticationScene scene)
            {
                var client = await scene.GetAzResArmClientAsync();
                foreach (var resourceId in resourceIds)
                {
                    try
                    {
                        // The stats expansion fills ShareUsageBytes.
                        var share = await client.GetFileShareResource(new ResourceIdentifier(resourceId)).GetAsync("stats");
                        // UsageGb is whole GiB, rounded down by integer division: 1610612736 bytes
                        // (1.5 GiB) give 1, and anything under 1073741824 bytes gives 0.
                        usages.Add(new AzResStorageAccountShareUsage
                        {
                            Scene = scene.Id,
                            SceneName = scene.DisplayName,
                            Name = Tools.Az.GetPartOfId(resourceId, 8),
                            Share = share.Value.Data.Name,
                            ResourceId = resourceId,
                            QuotaGb = share.Value.Data.ShareQuota ?? 0,
                            UsageGb = (share.Value.Data.ShareUsageBytes ?? 0) / 1024 / 1024 / 1024,
                            DateTimeUtc = DateTime.UtcNow
                        });
                    }
                    catch (RequestFailedException ex) when (!throwOnError)
                    {
                        logger.LogDebug("The share {Share} is not readable in scene {Scene}: {Message}", resourceId, scene.DisplayName, ex.Message);
                    }
                }
            }

            // Ids in scenes that match no known authentication scene are skipped without a
            // message. Each scene that can read a share adds its own row, so one share may appear
            // once per scene.
            var authenticationScenes = AuthenticationEngine.AuthenticationScenes.Where(n => scenes.Contains(n.Id)).ToList();
            // In parallel all scenes query at once; run sequentially, the first failing scene
            // stops the rest.
            if (parallel)
                await Task.WhenAll(authenticationScenes.Select(ReadSceneAsync));
            else
                foreach (var scene in authenticationScenes)
                    await ReadSceneAsync(scene);
            return usages;
        }

        /// <summary>
        /// Captures the VM into a new version of the named gallery image definition (found in the galleries of the VM's subscription)
        /// </summary>
        /// <returns>the new image version, or null if it failed</returns>
        public static async Task<object> CreateSessionHostAndCreateGalleryImage(string resourceId, Guid scene, string galleryDefName, string galleryDefVersionName, ILogger logger, Correlation correlation)
        {
            try
            {
                // First throws for an unknown scene id, and the catch turns that into null.
                var authenticationScene = AuthenticationEngine.AuthenticationScenes.First(n => n.Id == scene);
                var client = await authenticationScene.GetAzResArmClientAsync(correlation);
                var vm = await client.GetVirtualMachineResource(new ResourceIdentifier(resourceId)).GetAsync();
                var subscription = await client.GetSubscriptions().GetAsync(Tools.Az.GetSubscriptionFromId(resourceId));
                // Galleries are searched in enumeration order, and the first one holding a
                // definition with the name gets the version; later galleries are not looked at.
                await foreach (var gallery in subscription.Value.GetGalleriesAsync())
                {
                    var definition = await gallery.GetGalleryImages().GetIfExistsAsync(galleryDefName);
                    if (!definition.HasValue)
                        continue;
                    // The version is created in the VM's region with the VM itself as source.
                    var versionData = new GalleryImageVersionData(vm.Value.Data.Location)
                    {
                        StorageProfile = new GalleryImageVersionStorageProfile { GallerySource = new GalleryArtifactVersionFullSource { VirtualMachineId = vm.Value.Id } }
                    };
                    // WaitUntil.Completed makes the call wait until the long-running create has
                    // finished, so the returned version is final; an existing version of the same
                    // name is updated.
                    var version = await definition.Value.GetGalleryImageVersions().CreateOrUpdateAsync(WaitUntil.Completed, galleryDefVersionName, versionData);
                    return version.Value;
                }
                // Reached when no gallery of the subscription has the definition.
                logger.LogWarning("No gallery image definition {Definition} found for {Vm}", galleryDefName, resourceId);
                return null;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Creating the gallery image {Definition}/{Version} of {Vm} failed: {Message}", galleryDefName, galleryDefVersionName, resourceId, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Checks a rollout against compute quota using two lists read on each call. One is the
        /// usages of the region (limit minus current value, keyed by usage name without case). The
        /// other is the VM sizes offered there, with their family and vCPU count.
        /// </summary>
        public static class QuotaHandling
        {
            /// <summary>
            /// How many VMs of the size fit into the free cores of its family in the region; for the others another size of the same core count with free quota
            /// </summary>
            /// <returns>(count that fits with the size, "") if all fit; (count, other size) if the rest fits with another size; (0, "") if not a single VM fits</returns>
            public static async Task<(int, string)> RequestQuotIdForRolloutAsync(int count, string subscriptionId, string region, string vmSize, bool useSpotInstance, AuthenticationEngine.AuthenticationScene scene, ILogger logger)
            {
                var client = await scene.GetAzResArmClientAsync();
                var subscription = client.GetSubscriptionResource(new ResourceIdentifier($"/subscriptions/{subscriptionId}"));
                var free = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                await foreach (var usage in subscription.GetUsagesAsync(new Azure.Core.AzureLocation(region)))
                    free[usage.Name.Value] = usage.Limit - usage.CurrentValue;
                var sizes = new List<(string Size, string Family, int Cores)>();
                await foreach (var sku in subscription.GetComputeResourceSkusAsync($"location eq '{region}'"))
                    if (sku.ResourceType == "virtualMachines")
                        sizes.Add((sku.Name, sku.Family, int.Parse(sku.Capabilities.FirstOrDefault(n => n.Name == "vCPUs")?.Value ?? "0")));

                // Free cores for a size are the smaller of its family's free cores (or the spot
                // pool's, with useSpotInstance) and the regional total "cores". A family without a
                // usage row counts as 0; a missing regional row counts as unlimited.
                long FreeCores(string family) => Math.Min(free.GetValueOrDefault(useSpotInstance ? "lowPriorityCores" : family), free.GetValueOrDefault("cores", long.MaxValue));
                var wanted = sizes.FirstOrDefault(n => string.Equals(n.Size, vmSize, StringComparison.OrdinalIgnoreCase));
                // An unknown size, or one without a vCPU capability, is not checked and is
                // reported as fully fitting.
                if (wanted.Size == null || wanted.Cores == 0)
                    return (count, "");
                // Example: count 10, a 4-core size, 24 free family cores and 100 regional: 24 / 4
                // = 6, so fitting is 6.
                var fitting = (int)Math.Min(count, FreeCores(wanted.Family) / wanted.Cores);
                if (fitting == count)
                    return (count, "");
                // the regional and spot cores are shared by all sizes: those of the fitting VMs are taken
                free["cores"] = free.GetValueOrDefault("cores", long.MaxValue) - (long)fitting * wanted.Cores;
                free["lowPriorityCores"] = free.GetValueOrDefault("lowPriorityCores") - (long)fitting * wanted.Cores;
                // Continuing the example, regional cores drop to 76, and a size of another family
                // with 4 cores must offer at least 16 free cores (4 VMs) for the rest. The first
                // such size in SKU order wins; otherwise the size is empty and only the 6 are
                // reported. With fitting 0 and no other size the result is (0, "").
                var other = sizes.FirstOrDefault(n => n.Cores == wanted.Cores && n.Family != wanted.Family && FreeCores(n.Family) / n.Cores >= count - fitting);
                logger.LogInformation("Quota for {Size}: {Fitting} of {Count} VMs fit; other size: {Other}", vmSize, fitting, count, other.Size);
                return (fitting, other.Size ?? "");
            }
        }
    }
}
