/*
 * Adds VM-level operations to a session host: removal together with its VM, OS disk and NICs;
 * resizing; a full OS disk snapshot and its restore; script runs; and the subnet lookup. Most of
 * them run inside Wvd.RunAsync under the host's name and reach the VM through VmResourceId, so
 * that id must be set first, as HostPoolObj.RefreshAsync does. The snapshot has one fixed name per
 * VM. Creating a snapshot overwrites the previous one, and a restore always reads the latest.
 */
using Azure;
using Azure.Core;
using Azure.ResourceManager.Compute;
using Azure.ResourceManager.Compute.Models;
using Azure.ResourceManager.Network;
using Azure.ResourceManager.Resources;
using Hydra;
using HydraShared;
using HydraShared.Entities;
using HydraShared.V2;

namespace WorkerEngine
{
    public partial class Wvd
    {
        public partial class SessionHostObj
        {
            /// <summary>
            /// The name is built from the VM name taken from VmResourceId, so each VM has exactly
            /// one snapshot name.
            /// </summary>
            private string SnapshotName => $"{Tools.Az.GetPartOfId(VmResourceId, 8)}-snapshot";

            private async Task<ResourceGroupResource> VmResourceGroupAsync()
            {
                // The resource group is derived from VmResourceId, and snapshots and restored
                // disks are created there.
                return (await ClientAsync()).GetResourceGroupResource(new ResourceIdentifier(Tools.Az.GetPartsOfId(VmResourceId, 4)));
            }

            /// <summary>
            /// Removes the session host from the pool, with its VM, the VM's OS disk and (unless kept) its NICs
            /// </summary>
            public Task<Result> DeleteAsync(bool withVm, bool keepNic, Correlation correlation)
            {
                return Wvd.RunAsync(Name, "Removing the session host", async () =>
                {
                    var client = await ClientAsync();
                    // The session host resource is deleted and dropped from the pool's list first.
                    // If the VM deletion then fails, the host is still gone from the pool.
                    await new AvdArmClient(client).DeleteAsync(SessionHostV2Obj.Id);
                    HostPool.Remove(this);
                    if (!withVm)
                        return "Session host removed";

                    // The VM is read before it is deleted, because its OS disk and NIC ids are
                    // needed after it is gone.
                    var vm = await (await VmAsync()).GetAsync();
                    await vm.Value.DeleteAsync(WaitUntil.Completed);
                    // Only a managed OS disk is deleted here.
                    if (vm.Value.Data.StorageProfile?.OSDisk?.ManagedDisk?.Id != null)
                        await client.GetManagedDiskResource(vm.Value.Data.StorageProfile.OSDisk.ManagedDisk.Id).DeleteAsync(WaitUntil.Completed);
                    // When keepNic is set, the NICs are left in place for the VM's name to be
                    // recreated on.
                    if (!keepNic)
                        foreach (var nic in vm.Value.Data.NetworkProfile?.NetworkInterfaces ?? new List<VirtualMachineNetworkInterfaceReference>())
                            await client.GetNetworkInterfaceResource(nic.Id).DeleteAsync(WaitUntil.Completed);
                    return "Session host and VM removed";
                });
            }

            public Task<Result> ResizeAsync(string vmSize, Correlation correlation = null)
            {
                return Wvd.RunAsync(Name, "Resizing the VM", async () =>
                {
                    // The size string is passed as a VirtualMachineSizeType without checking, so
                    // an unknown size makes the Azure update fail.
                    await (await VmAsync()).UpdateAsync(WaitUntil.Completed, new VirtualMachinePatch { HardwareProfile = new VirtualMachineHardwareProfile { VmSize = new VirtualMachineSizeType(vmSize) } });
                    return $"VM resized to {vmSize}";
                });
            }

            /// <summary>
            /// Enlarges the OS disk (Azure cannot shrink a disk)
            /// </summary>
            public Task<Result> ResizeOsDiskAsync(int diskSizeGb, Correlation correlation = null)
            {
                return Wvd.RunAsync(Name, "Resizing the OS disk", async () =>
                {
                    var vm = await (await VmAsync()).GetAsync();
                    var disk = await (await ClientAsync()).GetManagedDiskResource(vm.Value.Data.StorageProfile.OSDisk.ManagedDisk.Id).GetAsync();
                    // Equal or smaller sizes are refused. For a 128 GB disk, diskSizeGb 128 or 64
                    // throws, while 256 is applied.
                    if (disk.Value.Data.DiskSizeGB >= diskSizeGb)
                        throw new InvalidOperationException($"The OS disk has {disk.Value.Data.DiskSizeGB} GByte and can only be enlarged");
                    await disk.Value.UpdateAsync(WaitUntil.Completed, new ManagedDiskPatch { DiskSizeGB = diskSizeGb });
                    return $"OS disk resized to {diskSizeGb} GByte";
                });
            }

            /// <summary>
            /// Creates (or renews) the snapshot of the VM's OS disk
            /// </summary>
            public Task<Result> CreateOrUpdateManagedSnapShot(Correlation correlation)
            {
                return Wvd.RunAsync(Name, "Creating the snapshot", async () =>
                {
                    var vm = await (await VmAsync()).GetAsync();
                    // A full, non-incremental copy of the current OS disk, placed in the VM's
                    // location.
                    var snapshotData = new SnapshotData(vm.Value.Data.Location)
                    {
                        CreationData = new DiskCreationData(DiskCreateOption.Copy) { SourceResourceId = vm.Value.Data.StorageProfile.OSDisk.ManagedDisk.Id },
                        Incremental = false
                    };
                    // CreateOrUpdate with the fixed name replaces any earlier snapshot of this VM.
                    await (await VmResourceGroupAsync()).GetSnapshots().CreateOrUpdateAsync(WaitUntil.Completed, SnapshotName, snapshotData);
                    return $"Snapshot {SnapshotName} of the OS disk created";
                });
            }

            /// <summary>
            /// Replaces the VM's OS disk by a new disk made from the snapshot; a running VM is started again
            /// </summary>
            public Task<Result> RestoreManagedSnapShotAsync(Correlation correlation)
            {
                return Wvd.RunAsync(Name, "Restoring the snapshot", async () =>
                {
                    var resourceGroup = await VmResourceGroupAsync();
                    var snapshot = await resourceGroup.GetSnapshots().GetIfExistsAsync(SnapshotName);
                    if (!snapshot.HasValue)
                        throw new InvalidOperationException($"No snapshot {SnapshotName} found");

                    var vm = await VmAsync();
                    var vmData = (await vm.GetAsync()).Value.Data;
                    // The UTC timestamp gives each restore a new disk name in the form
                    // vm1-osdisk-yyyyMMddHHmmss. The previous OS disk is not deleted here.
                    var diskName = $"{vmData.Name}-osdisk-{DateTime.UtcNow:yyyyMMddHHmmss}";
                    var diskData = new ManagedDiskData(vmData.Location) { CreationData = new DiskCreationData(DiskCreateOption.Copy) { SourceResourceId = snapshot.Value.Id } };
                    var disk = await resourceGroup.GetManagedDisks().CreateOrUpdateAsync(WaitUntil.Completed, diskName, diskData);

                    // The power state is read before deallocating, so the VM is started again only
                    // if it was running.
                    var wasRunning = await Tools.Az.GetPowerStateArmAsync((null, vm.Id, await ClientAsync()), correlation) == AzureVmPowerState.Running;
                    // The OS disk can be swapped only on a deallocated VM, so the VM is
                    // deallocated even if it was already stopped.
                    await vm.DeallocateAsync(WaitUntil.Completed);
                    var osDisk = new VirtualMachineOSDisk(DiskCreateOptionType.Attach) { Name = diskName, ManagedDisk = new VirtualMachineManagedDisk { Id = disk.Value.Id } };
                    await vm.UpdateAsync(WaitUntil.Completed, new VirtualMachinePatch { StorageProfile = new VirtualMachineStorageProfile { OSDisk = osDisk } });
                    if (wasRunning)
                        await vm.PowerOnAsync(WaitUntil.Completed);
                    return $"OS disk replaced by {diskName} made from snapshot {SnapshotName}";
                });
            }

            public async Task<Result> ScriptOrCollectionStart(string scriptOrCollectionId, bool deallocateAfterRun, Correlation correlation)
            {
                // VmWorker runs the script or collection, and its message is prefixed with the
                // host's name. This call is not wrapped in RunAsync.
                var result = await new VmWorker(Wvd.Scene, null, null).ScriptOrCollectionStart(VmResourceId, scriptOrCollectionId, null, deallocateAfterRun, correlation);
                return new Result(result.Success, $"{Name}: {result.Message}");
            }

            /// <summary>
            /// The subnet of the VM's primary NIC
            /// </summary>
            public async Task<string> GetSubnetResourceIdAsync(Correlation correlation)
            {
                var client = await ClientAsync();
                var vm = await (await VmAsync()).GetAsync();
                var nics = vm.Value.Data.NetworkProfile.NetworkInterfaces;
                // The NIC marked primary is preferred, with the first NIC as fallback; a VM
                // without NICs makes First throw.
                var nicId = (nics.FirstOrDefault(n => n.Primary == true) ?? nics.First()).Id;
                var nic = await client.GetNetworkInterfaceResource(nicId).GetAsync();
                // The subnet comes from the NIC's first IP configuration.
                return nic.Value.Data.IPConfigurations.First().Subnet.Id.ToString();
            }
        }
    }
}
