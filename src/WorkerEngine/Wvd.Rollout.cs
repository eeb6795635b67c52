/*
 * Adds rollout operations at pool and host level. The pool creates hosts and looks up the newest
 * image through a Rollout built from a rollout configuration, and it removes users' profile
 * directories from the configured file share with the storage account's shared key. RecreateAsync
 * and ReplaceAsync both go through RebuildAsync. Inside Wvd.RunAsync, RebuildAsync picks the
 * newest image, records the VM's power, drain and assignment state, deletes and creates in an
 * order set by the mode, then restores drain mode and optionally deallocation. Check turns failed
 * steps into exceptions.
 */
using Azure;
using Azure.Core;
using Azure.ResourceManager.Storage;
using Azure.Storage;
using Azure.Storage.Files.Shares;
using Hydra;
using HydraShared;
using HydraShared.Entities;
using HydraShared.V2;
using Newtonsoft.Json.Linq;
using Action = HydraShared.Entities.Action;

namespace WorkerEngine
{
    public partial class Wvd
    {
        public partial class HostPoolObj
        {
            public async Task<Result> SessionHostsCreateAsync(int count, RolloutConfiguration rolloutConfiguration, bool asTempHost, int bucketSize, Action action, Correlation correlation)
            {
                var rollout = new Rollout(this, rolloutConfiguration, correlation);
                // asTempHost only chooses the deployment type. Every other setting comes from the
                // given rollout configuration.
                return await rollout.CreateHostsAsync(Wvd, count, correlation, asTempHost ? DeploymentType.Temporary : DeploymentType.Normal, bucketSize, action);
            }

            public async Task<string> GetNewestImageId(string imageResourceId, bool includeExcludedFromLatest, bool isHciProvider, Correlation correlation)
            {
                // A pool without a rollout configuration gets an empty default one, so the image
                // lookup still runs.
                return await new Rollout(this, ConfigurationObj.RolloutConfiguration ?? new RolloutConfiguration(), correlation).GetNewestImageId(imageResourceId, includeExcludedFromLatest, isHciProvider, correlation);
            }

            /// <summary>
            /// Removes the users' FSLogix profile containers (directories "SID_user" or "user_SID") from the pool's profile share
            /// </summary>
            public async Task<Result> FsLogixProfilesRemoveAsync(List<UpnHostPool> upnHostPools, Correlation correlation)
            {
                var shareId = ConfigurationObj.FsLogixProfileShareResourceId;
                if (string.IsNullOrEmpty(shareId))
                    return new Result(false, $"{HostPoolV2Obj.Name}: no FSLogix profile share configured\n");

                var client = await Wvd.Scene.GetAzResArmClientAsync(correlation);
                // The storage account is derived from the share's resource id. The share name is
                // taken from another part of the same id below.
                var account = (await client.GetStorageAccountResource(new ResourceIdentifier(Tools.Az.GetPartsOfId(shareId, 8))).GetAsync()).Value;
                string key = null;
                // ??= keeps the first key the account lists; the later keys are enumerated but
                // ignored.
                await foreach (var accountKey in account.GetKeysAsync())
                    key ??= accountKey.Value;
                var share = new ShareClient(new Uri(account.Data.PrimaryEndpoints.FileUri, Tools.Az.GetPartOfId(shareId, 12)), new StorageSharedKeyCredential(account.Data.Name, key));
                // Only the part of each UPN before the first @ is matched; a UPN without @ is used
                // whole.
                var users = upnHostPools.Select(n => n.Upn.Split('@')[0]).ToList();

                var removed = 0;
                var failures = "";
                await foreach (var item in share.GetRootDirectoryClient().GetFilesAndDirectoriesAsync())
                {
                    // Only top-level directories match, case-insensitively, with an underscore
                    // next to the user name. For user jdoe, X_jdoe and jdoe_X match, but jdoex_1
                    // does not.
                    if (!item.IsDirectory || !users.Any(n => item.Name.EndsWith("_" + n, StringComparison.OrdinalIgnoreCase) || item.Name.StartsWith(n + "_", StringComparison.OrdinalIgnoreCase)))
                        continue;
                    try
                    {
                        var profile = share.GetDirectoryClient(item.Name);
                        // Only the files directly inside the profile directory are deleted before
                        // the directory itself, because a share directory can be deleted only when
                        // it is empty.
                        await foreach (var file in profile.GetFilesAndDirectoriesAsync())
                            if (!file.IsDirectory)
                                await profile.DeleteFileAsync(file.Name);
                        await profile.DeleteAsync();
                        removed++;
                    }
                    catch (RequestFailedException ex)
                    {
                        failures += $"{HostPoolV2Obj.Name}: profile {item.Name} couldn't be removed: {ex.ErrorCode}\n";
                    }
                }
                // The result succeeds only if no profile failed. Its message is then a count, such
                // as "pool1: 3 profiles removed"; otherwise it holds just the failure lines.
                return new Result(failures == "", failures == "" ? $"{HostPoolV2Obj.Name}: {removed} profiles removed\n" : failures);
            }
        }

        public partial class SessionHostObj
        {
            /// <summary>
            /// Rebuilds the host from the configuration's newest image with the same VM name (the NIC may be kept)
            /// </summary>
            public Task<Result> RecreateAsync(RolloutConfiguration hostConfiguration, bool ignoreHostsWithEqualImage, bool restoreState, bool setDrainModeBefore, string subnetResourceId, bool keepNic, int drainModeAfterComplete, Correlation correlation)
            {
                // keepNic only decides whether DeleteAsync leaves the old VM's NICs in place.
                return RebuildAsync(false, hostConfiguration, ignoreHostsWithEqualImage, restoreState, setDrainModeBefore, subnetResourceId, keepNic, drainModeAfterComplete, correlation);
            }

            /// <summary>
            /// Replaces the host by a new one from the configuration's newest image and removes the old one
            /// </summary>
            public Task<Result> ReplaceAsync(RolloutConfiguration hostConfiguration, bool ignoreHostsWithEqualImage, bool restoreState, bool setDrainModeBefore, string subnetResourceId, int drainModeAfterComplete, Correlation correlation)
            {
                // Replace never keeps the NIC, since the old VM is deleted only after the new VM
                // exists under a new name.
                return RebuildAsync(true, hostConfiguration, ignoreHostsWithEqualImage, restoreState, setDrainModeBefore, subnetResourceId, false, drainModeAfterComplete, correlation);
            }

            /// <param name="drainModeAfterComplete">0 = as before, 1 = drain mode on, 2 = drain mode off</param>
            private Task<Result> RebuildAsync(bool replace, RolloutConfiguration hostConfiguration, bool ignoreHostsWithEqualImage, bool restoreState, bool setDrainModeBefore, string subnetResourceId, bool keepNic, int drainModeAfterComplete, Correlation correlation)
            {
                return Wvd.RunAsync(Name, replace ? "Replacing the session host" : "Recreating the session host", async () =>
                {
                    // A null configuration falls back to the pool's rollout configuration.
                    var configuration = hostConfiguration ?? HostPool.ConfigurationObj.RolloutConfiguration;
                    var rollout = new Rollout(HostPool, configuration, correlation);
                    // An explicit subnet overrides the configuration's subnet. Its id then decides
                    // whether the image is looked up for an Azure Stack HCI logical network.
                    if (!string.IsNullOrEmpty(subnetResourceId))
                        rollout.SubNetResourceId = subnetResourceId;
                    var isHci = rollout.SubNetResourceId.Contains("/providers/microsoft.azurestackhci/logicalNetworks/", StringComparison.CurrentCultureIgnoreCase);
                    rollout.ImageResourceId = await rollout.GetNewestImageId(configuration.ImageResourceId, false, isHci, correlation);
                    // The image ids are compared case-insensitively. When they are equal nothing
                    // is deleted or created, and the text becomes the result message.
                    if (ignoreHostsWithEqualImage && string.Equals(ImageVersion, rollout.ImageResourceId, StringComparison.OrdinalIgnoreCase))
                        return "The host has the image already";

                    var client = await ClientAsync();
                    // Power state, drain mode and the assigned user are captured before anything
                    // changes, so the new host can be given the old state afterwards.
                    var wasRunning = await Tools.Az.GetPowerStateArmAsync((null, VmResourceId, client), correlation) == AzureVmPowerState.Running;
                    var allowNewSession = SessionHostV2Obj.Properties.AllowNewSession;
                    var assignedUser = AssignedUser;
                    if (setDrainModeBefore)
                        await SetDrainModeAsync(true, correlation);

                    // Replace asks the rollout for a fresh VM name. Recreate reuses the old VM's
                    // name, taken from its resource id.
                    var vmName = replace ? (await rollout.GetNamesForVmsAsync(Wvd, 1, correlation))[0] : Tools.Az.GetPartOfId(VmResourceId, 8);
                    // In recreate mode the old host and VM are deleted first, because the new VM
                    // takes the same name.
                    if (!replace)
                        Check(await DeleteAsync(true, keepNic, correlation));
                    var created = Check(await rollout.CreateSingleHostAsync(vmName, DeploymentType.Normal, assignedUser, null, correlation));
                    // In replace mode the old host is removed only after creation succeeded, so a
                    // failed creation leaves the old host in place.
                    if (replace)
                        Check(await DeleteAsync(true, false, correlation));

                    var vm = (Azure.ResourceManager.Compute.VirtualMachineResource)created.ResultObj;
                    var avd = new AvdArmClient(client);
                    // A value of 0 restores the captured allowNewSession, and 2 allows new
                    // sessions. A value of 1, or any other value, blocks them: with 1, the test 1
                    // == 2 is false, so drain mode is on.
                    var allowNew = drainModeAfterComplete == 0 ? allowNewSession : drainModeAfterComplete == 2;
                    // The new host's session host resource is found through its VM id and patched
                    // directly, since this object still refers to the old host.
                    await avd.PatchAsync(await rollout.FindSessionHostIdAsync(avd, vm.Id), new JObject { ["properties"] = new JObject { ["allowNewSession"] = allowNew } });
                    // With restoreState, a VM that was not running before is deallocated again; a
                    // VM that was running stays running.
                    if (restoreState && !wasRunning)
                        await vm.DeallocateAsync(WaitUntil.Completed);
                    return $"{(replace ? "Replaced by" : "Recreated as")} {vmName} with image {rollout.ImageResourceId}";
                });
            }

            /// <summary>
            /// Turns a failed Result into an exception, so the rebuild stops at the first failed
            /// step and skips the steps after it.
            /// </summary>
            private static Result Check(Result result)
            {
                return result.Success ? result : throw new InvalidOperationException(result.Message);
            }
        }
    }
}
