/*
 * Creates one session host in a host pool's resource group and location. The constructor copies
 * the rollout settings into fields. CreateSingleHostAsync creates each host on a shallow clone, so
 * the per-host fields vmName, rg and nic are not shared between concurrent creations.
 * CreateHostAsync then runs its steps in a fixed order: resource group, NIC, VM, optional domain
 * join, registration in the pool through a DSC extension, and optional user assignment. Any
 * failure is logged and returned as a failed Result instead of being thrown. A static semaphore
 * serializes fetching and creating the registration token across all instances.
 */
using Azure;
using Azure.Core;
using Azure.ResourceManager.Compute;
using Azure.ResourceManager.Compute.Models;
using Azure.ResourceManager.Network;
using Hydra;
using HydraShared;
using HydraShared.Entities;
using HydraShared.V2;
using Newtonsoft.Json.Linq;

namespace WorkerEngine
{
    public partial class Rollout
    {
        public Rollout(Wvd.HostPoolObj hostPool, RolloutConfiguration configuration, Correlation correlation)
        {
            HostPoolObj = hostPool;
            RolloutSettings = configuration;
            ImageResourceId = configuration.ImageResourceId;
            // A missing subnet id becomes an empty string.
            SubNetResourceId = configuration.SubNetResourceId ?? "";
            VmSizeDefault = configuration.VmSizeDefault;
            UseSpotInstance = configuration.UseSpotInstance;
            AssignToUsers = configuration.AssignToUsers;
            _auth = hostPool.Wvd.Scene;
            _logger = hostPool.Wvd.Logger;
            _correlation = correlation;
        }

        /// <summary>
        /// Creates one session host: NIC, VM from the image, domain join, registration in the host pool and the user assignment
        /// </summary>
        /// <returns>the result with the created VM</returns>
        public async Task<Result> CreateSingleHostAsync(string vmName, DeploymentType targetDeploymentType, string userAssignment, string vmSizeOverride, Correlation correlation)
        {
            // MemberwiseClone copies references, so the clone shares HostPoolObj and
            // RolloutSettings but gets its own vmName, rg and nic. One Rollout can therefore start
            // several hosts at once.
            var host = (Rollout)MemberwiseClone();
            host.vmName = vmName;
            return await host.CreateHostAsync(targetDeploymentType, userAssignment, vmSizeOverride ?? VmSizeDefault, correlation);
        }

        private async Task<Result> CreateHostAsync(DeploymentType targetDeploymentType, string userAssignment, string vmSize, Correlation correlation)
        {
            try
            {
                var client = await _auth.GetAzResArmClientAsync(correlation);
                var hostPool = HostPoolObj.HostPoolV2Obj;
                // Taking segments 0 to 4 of "/subscriptions/s/resourceGroups/g/providers/…" gives
                // "/subscriptions/s/resourceGroups/g". The NIC and VM go into the pool's resource
                // group and take its location.
                rg = await client.GetResourceGroupResource(new ResourceIdentifier(Tools.Az.GetPartsOfId(hostPool.Id, 4))).GetAsync();
                var location = rg.Value.Data.Location;
                // The pool's deployment tags are copied, so they are not changed. The three fixed
                // tags overwrite any deployment tag with the same key.
                var tags = new Dictionary<string, string>(HostPoolObj.ConfigurationObj.DeploymentTags)
                {
                    ["AVD.Create"] = "AVDAdminPro",
                    ["AVD.HostPool"] = hostPool.Name,
                    ["Creator"] = RolloutSettings.Initiator ?? ""
                };
                if (targetDeploymentType == DeploymentType.Temporary)
                    tags["AVD.Temporary"] = "1";

                var nicData = new NetworkInterfaceData { Location = location };
                nicData.IPConfigurations.Add(new NetworkInterfaceIPConfigurationData { Name = "ipconfig1", Primary = true, Subnet = new SubnetData { Id = new ResourceIdentifier(SubNetResourceId) } });
                foreach (var tag in tags)
                    nicData.Tags.Add(tag);
                // WaitUntil.Completed ensures that nic.Id exists before the VM data below
                // references it.
                nic = (await rg.Value.GetNetworkInterfaces().CreateOrUpdateAsync(WaitUntil.Completed, vmName + "-nic", nicData)).Value;
                await ApplyPostNicConfigurations();

                // The OS disk and the NIC have DeleteOption Delete, so deleting the VM removes
                // them too. A disk size of 0 or less leaves DiskSizeGB null, and the image's size
                // applies.
                var vmData = new VirtualMachineData(location)
                {
                    HardwareProfile = new VirtualMachineHardwareProfile { VmSize = new VirtualMachineSizeType(vmSize) },
                    StorageProfile = new VirtualMachineStorageProfile
                    {
                        ImageReference = new ImageReference { Id = new ResourceIdentifier(ImageResourceId) },
                        OSDisk = new VirtualMachineOSDisk(DiskCreateOptionType.FromImage)
                        {
                            Name = vmName + "-osdisk",
                            DeleteOption = DiskDeleteOptionType.Delete,
                            DiskSizeGB = RolloutSettings.DiskSizeInGb > 0 ? RolloutSettings.DiskSizeInGb : null
                        }
                    },
                    OSProfile = new VirtualMachineOSProfile { ComputerName = vmName, AdminUsername = RolloutSettings.LocalAdminName, AdminPassword = _auth.DecryptString(RolloutSettings.LocalPwEncrypted) },
                    NetworkProfile = new VirtualMachineNetworkProfile { NetworkInterfaces = { new VirtualMachineNetworkInterfaceReference { Id = nic.Id, Primary = true, DeleteOption = ComputeDeleteOption.Delete } } }
                };
                // A spot VM is deallocated, not deleted, on eviction.
                if (UseSpotInstance)
                {
                    vmData.Priority = VirtualMachinePriorityType.Spot;
                    vmData.EvictionPolicy = VirtualMachineEvictionPolicyType.Deallocate;
                }
                foreach (var tag in tags)
                    vmData.Tags.Add(tag);
                var vm = (await rg.Value.GetVirtualMachines().CreateOrUpdateAsync(WaitUntil.Completed, vmName, vmData)).Value;

                // The domain join runs only when a domain name is set. Without one, the
                // registration below passes aadJoin = true.
                if (!string.IsNullOrEmpty(RolloutSettings.JoinDomainName))
                {
                    await vm.GetVirtualMachineExtensions().CreateOrUpdateAsync(WaitUntil.Completed, "JoinDomain", new VirtualMachineExtensionData(location)
                    {
                        Publisher = "Microsoft.Compute",
                        ExtensionType = "JsonADDomainExtension",
                        TypeHandlerVersion = "1.3",
                        Settings = BinaryData.FromObjectAsJson(new { Name = RolloutSettings.JoinDomainName, User = RolloutSettings.JoinDomainUser, Restart = "true", Options = "3" }),
                        ProtectedSettings = BinaryData.FromObjectAsJson(new { Password = _auth.DecryptString(RolloutSettings.JoinDomainPwEncrypted) })
                    });
                }

                var avd = new AvdArmClient(client);
                // The DSC extension registers the VM in the host pool. The registration token is
                // fetched while its settings are built.
                await vm.GetVirtualMachineExtensions().CreateOrUpdateAsync(WaitUntil.Completed, "AddSessionHost", new VirtualMachineExtensionData(location)
                {
                    Publisher = "Microsoft.Powershell",
                    ExtensionType = "DSC",
                    TypeHandlerVersion = "2.73",
                    Settings = BinaryData.FromObjectAsJson(new
                    {
                        modulesUrl = Config.AvdDscModulesUrl,
                        configurationFunction = "Configuration.ps1\\AddSessionHost",
                        properties = new { hostPoolName = hostPool.Name, registrationInfoToken = await RegistrationTokenAsync(avd), aadJoin = string.IsNullOrEmpty(RolloutSettings.JoinDomainName) }
                    })
                });

                // The user is assigned only after registration, because FindSessionHostIdAsync
                // must find the new session host. If it is not listed, the exception reaches the
                // catch below and the result fails even though the VM exists.
                if (!string.IsNullOrEmpty(userAssignment))
                    await avd.PatchAsync(await FindSessionHostIdAsync(avd, vm.Id), new JObject { ["properties"] = new JObject { ["assignedUser"] = userAssignment } });

                // Level 0 is logged as Information and level 2 as Error.
                await LogStatusAsync($"{vmName} created", 0, null);
                return new Result(true, $"{vmName}: created", vm);
            }
            catch (Exception ex)
            {
                await _auth.ServicePrincipalInvalidLoggingTest(ex);
                await LogStatusAsync($"{vmName}: creation failed: {ex.Message}", 2, ex);
                return new Result(false, $"{vmName}: creation failed: {ex.Message}");
            }
        }

        /// <summary>
        /// The semaphore is static, so it is shared by every Rollout and every clone in the
        /// process. Hosts created in parallel wait here one at a time.
        /// </summary>
        private static readonly SemaphoreSlim _registrationTokenLock = new(1, 1);

        /// <summary>
        /// The host pool's registration token; a new one when there is none. One caller at a time, so that concurrent hosts share the token one of them made
        /// </summary>
        private async Task<string> RegistrationTokenAsync(AvdArmClient avd)
        {
            var hostPoolId = HostPoolObj.HostPoolV2Obj.Id;
            await _registrationTokenLock.WaitAsync();
            try
            {
                // If the pool has a token, every waiting host reuses it. A null or empty token
                // leads to a new one.
                var token = (await avd.PostAsync(hostPoolId + "/retrieveRegistrationToken", null))?["token"]?.ToString();
                if (string.IsNullOrEmpty(token))
                {
                    // The new token expires one day from now. For example, at 10:00 UTC it expires
                    // at 10:00 UTC the next day, written in round-trip "o" format.
                    var registrationInfo = new JObject { ["expirationTime"] = DateTime.UtcNow.AddDays(1).ToString("o"), ["registrationTokenOperation"] = "Update" };
                    var hostPool = await avd.PatchAsync(hostPoolId, new JObject { ["properties"] = new JObject { ["registrationInfo"] = registrationInfo } });
                    token = hostPool["properties"]?["registrationInfo"]?["token"]?.ToString();
                }
                return token;
            }
            finally
            {
                // The release is in finally, so a failed request does not block later callers.
                _registrationTokenLock.Release();
            }
        }

        /// <summary>
        /// The id of the pool's session host of the VM
        /// </summary>
        internal async Task<string> FindSessionHostIdAsync(AvdArmClient avd, ResourceIdentifier vmId)
        {
            // ListAsync follows all pages, so hosts beyond the first page are found too.
            var sessionHosts = await avd.ListAsync(HostPoolObj.HostPoolV2Obj.Id + "/sessionHosts");
            // The VM id is compared to properties.resourceId without regard to case, so ids whose
            // casing differs still match.
            var sessionHost = sessionHosts.FirstOrDefault(n => string.Equals(n["properties"]?["resourceId"]?.ToString(), vmId.ToString(), StringComparison.OrdinalIgnoreCase));
            return sessionHost?["id"]?.ToString() ?? throw new InvalidOperationException($"The VM {vmId.Name} did not register as session host");
        }
    }
}
