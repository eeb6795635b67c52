/*
 * Turns an Azure VM into a reusable image. It reads the imaging settings from the action's JSON
 * configuration and builds an ARM client for the action's scene. It deallocates the template VM,
 * optionally runs a script or collection on it first, then copies its OS disk through a snapshot
 * into a temporary disk, NIC and VM. A bundled PowerShell script generalizes that temporary VM,
 * which is then deallocated and marked generalized before capture as a managed image, an Azure
 * Compute Gallery version (directly or through that managed image), an Azure Local gallery image,
 * or several of these. Older images of the same source VM are pruned through Azure Resource Graph
 * using the tags written here, and the outcome is recorded on the action's State, Result and
 * Exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Authentication;
using System.Threading.Tasks;
using Azure;
using Azure.Core;
using Azure.ResourceManager;
using Azure.ResourceManager.Compute;
using Azure.ResourceManager.Compute.Models;
using Azure.ResourceManager.Network;
using Azure.ResourceManager.Resources;
using HydraShared;
using HydraShared.Entities;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Action = HydraShared.Entities.Action;

namespace WorkerEngine;

/// <summary>
///     ActionEngine delvers on change in the database and starts tasks according to the database.
/// </summary>
public static partial class ActionEngine
{
    /// <summary>
    ///     Image a VM to a managed image, an Azure Compute gallery or Azure Local
    /// </summary>
    /// <param name="action"></param>
    /// <param name="correlation"></param>
    /// <returns></returns>
    /// <exception cref="AuthenticationException"></exception>
    /// <exception cref="Exception"></exception>
    /// <exception cref="FileNotFoundException"></exception>
    public static async Task VmCreateImageAsync(Action action, Correlation correlation)
    {
        // Start time handed to ActionLogAsync by each LogAsync call below.
        var startTime = DateTime.UtcNow;

        // The action's Configuration carries the imaging settings as JSON; every later decision
        // reads from this config object.
        var config = JsonConvert.DeserializeObject<AzResourceAutomationVmImageCreation>(action.Configuration);

        _logger.LogInformation($"Starting imaging for resource {config.VmResourceId}", action.Scene);

        action.ResourceName = Tools.Az.GetPartOfId(config.VmResourceId, 8);

        // find the correct authentication scene
        var authScene = AuthenticationEngine.AuthenticationScenes.FirstOrDefault(a => a.Id == action.Scene);
        // Scenes are matched by the action's Scene id; without a match there is no credential to
        // build an ARM client, so the action stops with AuthenticationException before anything in
        // Azure is touched.
        if (authScene == null)
            throw new AuthenticationException("Tenant not found");

        // Create default client
        var armClient = await authScene.GetAzResArmClientAsync(correlation);

        // get the machine
        Response<VirtualMachineResource>? templateVmArm = null;
        // Local helper that forwards progress messages to ActionLogAsync. It captures the
        // templateVmArm variable rather than its current value, so messages logged after the VM is
        // fetched or re-fetched carry the newest response.
        Task LogAsync(string message) => ActionLogAsync(message, startTime, (templateVmArm, action, correlation));
        Response<VirtualMachineResource>? tempVm = null;
        try
        {
            // The instance view is requested so the power state can be read from this response
            // later; any lookup failure is logged and rethrown as a plain Exception.
            templateVmArm = await armClient.GetVirtualMachineResource(new ResourceIdentifier(config.VmResourceId)).GetAsync(InstanceViewType.InstanceView);
        }
        catch (Exception e)
        {
            await LogAsync($"VM not found to start imaging: {e.Message}");
            throw new Exception($"VM not found to start imaging: {e.Message}");
        }

        // A response without data means the id does not resolve to a VM, and it is handled the
        // same way as a failed lookup.
        if (templateVmArm == null || !templateVmArm.Value.HasData)
        {
            await LogAsync("VM not found to start imaging");
            throw new Exception("VM not found to start imaging");
        }

        ArmOperation<NetworkInterfaceResource>? tempNicArm = null;

        // does config destination managed disk?
        var isSharedManagedDisk = !string.IsNullOrEmpty(config.SharedImageGalleryDefinitionId);
        // A non-empty gallery definition id selects the Azure Compute Gallery target and a
        // non-empty HCI location id selects Azure Local; both may be set at once.
        var isHciLocation = !string.IsNullOrEmpty(config.HciLocationId);

        // preset managed disk settings
        var managedDiskSku = StorageAccountType.StandardLrs;
        // These defaults describe a standard VM; they are overwritten below from the OS disk and
        // the VM when the OS disk is managed.
        var isTrustedLaunch = false;
        var isConfidentialVm = false;
        var enablePlatformSecureBoot = false;
        DiskControllerType? diskControllerType = null;
        // Set when a standard VM targets a gallery definition that only advertises trusted-launch
        // support; the managed image is then created first and used as the source of the gallery
        // version.
        var useImageCopy = false;
        // Id of that intermediate managed image, filled only on the useImageCopy path.
        string imageAzResourceId = "";
        // Stays null for a VHD-based OS disk; the snapshot then copies from the VHD URI instead of
        // a disk id.
        ResourceIdentifier? templateVmDiskId = null;

        // get properties of the current disks
        if (templateVmArm.Value.Data?.StorageProfile?.OSDisk?.ManagedDisk?.Id == null)
        {
            // Without a managed OS disk the trusted-launch and confidential flags stay false and
            // no disk controller type is copied to the temporary VM.
            await LogAsync("Cannot detect managed disk. Working with a non-managed disk system");
        }
        else
        {
            // The OS disk's security type decides the path: TrustedLaunch sets isTrustedLaunch,
            // and each of the three confidential types sets isConfidentialVm.
            templateVmDiskId = templateVmArm.Value.Data.StorageProfile.OSDisk.ManagedDisk.Id;
            var vmDisk = await armClient.GetManagedDiskResource(new ResourceIdentifier(templateVmDiskId)).GetAsync();
            managedDiskSku = vmDisk.Value.Data.Sku.Tier;
            isTrustedLaunch = vmDisk?.Value?.Data?.SecurityProfile?.SecurityType == DiskSecurityType.TrustedLaunch;
            isConfidentialVm = vmDisk?.Value?.Data?.SecurityProfile?.SecurityType == DiskSecurityType.ConfidentialVmGuestStateOnlyEncryptedWithPlatformKey || vmDisk?.Value?.Data?.SecurityProfile?.SecurityType == DiskSecurityType.ConfidentialVmDiskEncryptedWithPlatformKey || vmDisk?.Value?.Data?.SecurityProfile?.SecurityType == DiskSecurityType.ConfidentialVmNonPersistedTPM;

            // A second VM read supplies the disk controller type, which is copied later onto the
            // temporary VM so both use the same controller.
            var vmDetails = await armClient.GetVirtualMachineResource(new ResourceIdentifier(config.VmResourceId)).GetAsync();

            enablePlatformSecureBoot = vmDetails.Value.Data.SecurityProfile is { EncryptionAtHost: not null } && (bool)vmDetails.Value.Data.SecurityProfile.EncryptionAtHost;

            diskControllerType = vmDetails.Value.Data.StorageProfile.DiskControllerType;
        }

        // Null unless the template VM is registered as a session host for this scene. When set, it
        // is queued as a PowerOn action for the template VM on the success path and on the failure
        // paths that clean up.
        Action? powerOnAction = null;
        // Is this VM a session host?
        var vmIsSessionHost = await HydraShared.Entities.Repository.SessionHostEntityGetByVmResourceIdAsync(authScene.Id, templateVmArm.Value.Id) != null;

        if (vmIsSessionHost)
        {
            // prepare the action to start and stop the master after imaging
            var sh = await HydraShared.Entities.Repository.SessionHostEntityGetByVmResourceIdAsync(authScene.Id, templateVmArm.Value.Id);
            // ResourceId, Scene and TargetId come from the session host record, and Configuration
            // carries the template VM id.
            powerOnAction = new Action
            {
                CreatedFrom = action.CreatedFrom,
                CorrelationParentId = action.CorrelationParentId,
                ResourceId = sh.ResourceId,
                ResourceName = action.ResourceName,
                Scene = sh.Scene,
                TargetId = sh.Id,
                Type = ActionType.PowerOn,
                Configuration = templateVmArm.Value.Id
            };
        }

        if (vmIsSessionHost)
            await LogAsync("The template VM is a known session host and will be started and stopped after the imaging");

        // get resource groups and gallery
        Response<GalleryImageResource>? galleryImage = null;
        Response<SubscriptionResource>? rgSub = null;
        Response<ResourceGroupResource>? rgOfGallery = null;
        Response<GalleryResource>? gallery = null;
        var isAcceleratedMachine = false;
        // Resolves the gallery image definition from its id: subscription, resource group, gallery
        // name at segment 8 and definition name at segment 10. The definition's feature list then
        // drives the networking and security choices below.
        if (isSharedManagedDisk)
        {
            rgSub = await armClient.GetSubscriptions().GetAsync(Tools.Az.GetSubscriptionFromId(config.SharedImageGalleryDefinitionId));
            rgOfGallery = await rgSub.Value.GetResourceGroupAsync(Tools.Az.GetResourceGroupFromId(config.SharedImageGalleryDefinitionId));
            gallery = await rgOfGallery.Value.GetGalleryAsync(Tools.Az.GetPartOfId(config.SharedImageGalleryDefinitionId, 8));
            galleryImage = await gallery.Value.GetGalleryImageAsync(Tools.Az.GetPartOfId(config.SharedImageGalleryDefinitionId, 10));

            // Only the presence of a feature named IsAcceleratedNetworkSupported counts here, not
            // its value; when present, the temporary NIC and disk get accelerated networking.
            isAcceleratedMachine = galleryImage.HasValue &&
                                   galleryImage?.Value?.Data?.Features?.Count(f => f.Name == "IsAcceleratedNetworkSupported") > 0;

            if (isAcceleratedMachine)
                await LogAsync("Supporting accelerated network support on the gallery definition");

            // a standard VM can only be stored to a trusted launch supported definition by a managed image
            if (!isConfidentialVm && !isTrustedLaunch && galleryImage.HasValue &&
                (galleryImage?.Value?.Data?.Features?.Count(f => f.Name == "SecurityType" && f.Value == "TrustedLaunchSupported") > 0 ||
                 galleryImage?.Value?.Data?.Features?.Count(f => f.Name == "SecurityType" && f.Value == "TrustedLaunchAndConfidentialVmSupported") > 0))
                useImageCopy = true;
        }

        // if the VM is trusted you cannot make a non trusted image from it in a traditional shared image gallery - Azure API limitation
        if (isTrustedLaunch & isSharedManagedDisk)
        {
            // A trusted-launch VM needs a definition whose SecurityType feature is TrustedLaunch
            // or TrustedLaunchAndConfidentialVmSupported. TrustedLaunchSupported alone is
            // rejected, because the version is created straight from the trusted-launch temporary
            // VM.
            if (!(galleryImage?.Value?.Data?.Features?.Count(f => f.Name == "SecurityType" && f.Value == "TrustedLaunch") > 0 ||
                  galleryImage?.Value?.Data?.Features?.Count(f => f.Name == "SecurityType" && f.Value == "TrustedLaunchAndConfidentialVmSupported") > 0))
            {
                await LogAsync("The VM is secure boot enabled. Please select a secure-boot-enabled Gallery definition in Azure Computer Gallery to store the image. The select Gallery definition is not secure-boot-enabled.The type must be 'Trusted Launch' - not trusted launch supported");
                throw new Exception("Image Gallery Definition not secure-boot-enabled");
            }

            await LogAsync("The VM is secure-boot-enabled. The image will be stored directly to the selected Gallery definition");
        }

        // A trusted-launch VM with neither a gallery nor an Azure Local target cannot fall back to
        // a managed image alone, so the action stops before the VM is deallocated or any resource
        // is created.
        if (isTrustedLaunch && !isHciLocation && !isSharedManagedDisk)
        {
            await LogAsync("The VM is secure-boot-enabled. Please select a secure-boot-enabled Gallery definition in Azure Computer Gallery to store the image or store it to Azure Local. You may have to create a Gallery and definition in the Azure Portal first.");
            throw new Exception("No secure-boot enabled image definition configured");
        }

        // Confidential VMs need a gallery target; unlike the trusted-launch case above, an Azure
        // Local target alone is not enough.
        if (isConfidentialVm && !isSharedManagedDisk)
        {
            await LogAsync("The VM is a confidential. Please select a confidential-enabled Gallery definition in Azure Computer Gallery to store the image. You may have to create a Gallery and definition in the Azure Portal first.");
            throw new Exception("No confidential enabled image definition configured");
        }

        // check if the VM is part of a plan
        ComputePlan? vmPlan = null;
        // A marketplace plan on the template VM is copied onto the temporary VM and recorded in
        // the AVD.Plan tag as publisher|name|product|promotion code.
        if (!string.IsNullOrEmpty(templateVmArm.Value.Data?.Plan?.Name))
        {
            vmPlan = new ComputePlan();
            vmPlan.Publisher = templateVmArm.Value.Data?.Plan.Publisher;
            vmPlan.Name = templateVmArm.Value.Data?.Plan.Name;
            vmPlan.Product = templateVmArm.Value.Data?.Plan.Product;
            vmPlan.PromotionCode = templateVmArm.Value.Data?.Plan.PromotionCode;
        }

        // prepare tags
        var tags = new Dictionary<string, string>
        {
            { "Creator", action.CreatedFrom },
            { "AVD.Create", "AVDAdminPro" },
            { "AVD.CreatedAt", DateTime.UtcNow.ToString("s") },
            { "AVD.Type", "Temporary-Imaging" },
            { "AVD.SourceVM", config.VmResourceId },
            { "AVD.Description", config.ImageNote ?? "" },
        };

        // add VM tags
        if (vmPlan != null)
            tags.Add("AVD.Plan", $"{templateVmArm.Value.Data?.Plan.Publisher}|{templateVmArm.Value.Data?.Plan.Name}|{templateVmArm.Value.Data?.Plan.Product}|{templateVmArm.Value.Data?.Plan.PromotionCode}");

        // The tag set built above goes on every temporary resource and on the resulting images.
        // Its source VM id and creation time are what the Resource Graph pruning queries later
        // filter and sort on, and AVD.TestImage marks a test image when requested.
        if (config.TagAsTestImage)
            tags.Add("AVD.TestImage", "1");

        // Tags already on the template VM are merged in, but a key already in the set keeps its
        // value, so a VM tag named AVD.Type does not replace Temporary-Imaging.
        var defaultTags = templateVmArm.Value.Data.Tags;
        if (defaultTags != null && defaultTags.Any())
            foreach (var kvp in defaultTags)
                if (!tags.ContainsKey(kvp.Key))
                    try
                    {
                        tags.Add(kvp.Key, kvp.Value);
                    }
                    catch
                    {
                    }

        // check if the machine is running
        var powerState = await Tools.Az.GetPowerStateArmAsync((templateVmArm, null, null), correlation);
        // The OS disk is copied through a snapshot, so the template VM is deallocated first to
        // keep the disk from changing while it is read.
        if (powerState != AzureVmPowerState.Deallocated)
        {
            // it is important that we stop the machine now, as we need a snapshot of the OS disk
            await LogAsync("Deallocating template VM");
            // WaitUntil.Completed blocks until deallocation has finished, so the snapshot taken
            // later sees a stopped disk.
            await templateVmArm.Value.DeallocateAsync(WaitUntil.Completed);
        }

        // image name
        var targetImageName = config.ImageName;
        // With auto naming the name is the VM id's segment 8 plus the UTC time, e.g. segment vm01
        // gives vm01_ followed by yyyy-MM-dd_HH-mm-ss; otherwise config.ImageName is used as
        // given.
        if (config.ImageAutoNaming) targetImageName = $"{Tools.Az.GetPartOfId(config.VmResourceId, 8)}_{DateTime.UtcNow:yyyy-MM-dd_HH-mm-ss}";

        // All temporary resources derive their names from this TEMP_ name: the snapshot and VM use
        // it as is, the disk appends _OS and the NIC gets a nic- prefix.
        var targetDiskName = $"TEMP_{Tools.Az.GetPartOfId(config.VmResourceId, 8)}_{DateTime.UtcNow:yyyy-MM-dd_HH-mm-ss}";
        var tempName = targetDiskName;

        // These handles stay null until each resource is created, which is how the background
        // cleanup tells which temporary resources exist.
        ArmOperation<ManagedDiskResource>? tempDiskArm = null;
        ArmOperation<SnapshotResource>? snapshotArm = null;
        // Set only by a failed Azure Local upload; it turns an otherwise finished run into a
        // Failed state.
        var imageFailed = false;

        try
        {
            #region Run the machine

            // An empty Guid means no script or collection runs on the template VM before imaging.
            if (config.ScriptOrCollectionOnMaster != Guid.Empty)
            {
                // run the command on the machine
                var vmWorker = new Wvd.VmWorker(authScene, config.ServiceDomainUser, config.ServiceDomainPwEncrypted);
                await LogAsync("Starting script collection");
                var result = await vmWorker.ScriptOrCollectionStart(templateVmArm.Value.Id, config.ScriptOrCollectionOnMaster.ToString(), action, false, correlation);

                // running the machine could have changed the machine - get it again
                templateVmArm = await templateVmArm.Value.GetAsync(InstanceViewType.InstanceView);
                // The script run may have started the VM, so it is read again and deallocated
                // again before the snapshot. This happens before the result check, so a failed run
                // also leaves the VM deallocated.
                powerState = await Tools.Az.GetPowerStateArmAsync((templateVmArm, null, null), correlation);
                if (powerState != AzureVmPowerState.Deallocated)
                {
                    // it is important that we stop the machine now, as we need a snapshot of the OS disk
                    await LogAsync("Deallocating template VM");
                    await templateVmArm.Value.DeallocateAsync(WaitUntil.Completed);
                }

                // check result
                if (!result.Success) throw new Exception($"The script or collection failed: {result.Message}");
            }

            #endregion

            // get the resource group of the template VM
            var rgSubNew = await armClient.GetSubscriptions().GetAsync(Tools.Az.GetSubscriptionFromId(templateVmArm.Value.Id));
            // Temporary resources are created in the template VM's resource group, while rgOfImage
            // below is where a managed image goes.
            var rgVmOfTemplate = await rgSubNew.Value.GetResourceGroupAsync(Tools.Az.GetResourceGroupFromId(templateVmArm.Value.Id));

            // get the template VM again from its resource group
            var templateVm = await rgVmOfTemplate.Value.GetVirtualMachineAsync(templateVmArm.Value.Data.Name);

            var rgSubOfImage = await armClient.GetSubscriptions().GetAsync(Tools.Az.GetSubscriptionFromId(config.ImageResourceGroupId));
            var rgOfImage = await rgSubOfImage.Value.GetResourceGroupAsync(Tools.Az.GetResourceGroupFromId(config.ImageResourceGroupId));

            // Snapshot, disk, NIC and VM are created one after another with WaitUntil.Completed,
            // each needing the id of the one before it.
            await LogAsync("Creating a temporary snapshot of template VM");
            // create a snapshot
            var snapshotData = new SnapshotData(templateVmArm.Value.Data.Location);
            // Copy creates a full, non-incremental Standard LRS snapshot. With a managed OS disk
            // it copies that disk; otherwise the else branch points it at the OS disk's VHD URI.
            snapshotData.CreationData = new DiskCreationData(DiskCreateOption.Copy);

            if (templateVmDiskId != null)
            {
                snapshotData.CreationData.SourceResourceId = templateVmDiskId;
                snapshotData.Incremental = false;
                snapshotData.Sku = new SnapshotSku { Name = SnapshotStorageAccountType.StandardLrs };
            }
            else
            {
                snapshotData = new SnapshotData(templateVmArm.Value.Data.Location);
                snapshotData.CreationData = new DiskCreationData(DiskCreateOption.Copy);
                snapshotData.CreationData.SourceUri = templateVmArm.Value.Data.StorageProfile.OSDisk.VhdUri;
                snapshotData.Incremental = false;
                snapshotData.Sku = new SnapshotSku { Name = SnapshotStorageAccountType.StandardLrs };
            }

            // tag the snapshot
            foreach (var kvp in tags)
                try
                {
                    // Adding a key the collection already holds throws; the empty catch skips such
                    // a key so tagging cannot stop the run. The same pattern repeats for each
                    // resource below.
                    snapshotData.Tags.Add(kvp.Key, kvp.Value);
                }
                catch
                {
                }

            // create temporary snapshot - as a source for the temporary disk
            snapshotArm = await rgVmOfTemplate.Value.GetSnapshots().CreateOrUpdateAsync(WaitUntil.Completed, targetDiskName, snapshotData);

            // The snapshot only feeds this Standard LRS copy. The copy, not the template's own
            // disk, is what the temporary VM boots and generalizes, so generalization never runs
            // against the template VM's disk.
            await LogAsync("Creating temporary disk for temporary VM");
            // create temporary disk from the snapshot - attach to temporary machine
            var tempDiskData = new ManagedDiskData(templateVmArm.Value.Data.Location);
            tempDiskData.CreationData = new DiskCreationData(DiskCreateOption.Copy)
            {
                SourceResourceId = new ResourceIdentifier(snapshotArm.Value.Id)
            };
            tempDiskData.Sku = new DiskSku { Name = DiskStorageAccountType.StandardLrs };

            // tag the disk
            foreach (var kvp in tags)
                try
                {
                    tempDiskData.Tags.Add(kvp.Key, kvp.Value);
                }
                catch
                {
                }

            // create managed disk resource in same resource group as the source snapshot
            tempDiskArm = await rgVmOfTemplate.Value.GetManagedDisks().CreateOrUpdateAsync(
                WaitUntil.Completed,
                tempName + "_OS",
                tempDiskData
            );

            // get nic
            var templateVmNicId = templateVmArm.Value.Data.NetworkProfile.NetworkInterfaces.First().Id;
            // The NIC flagged primary wins; when none is flagged, the first NIC listed is used.
            foreach (var nic in templateVmArm.Value.Data.NetworkProfile.NetworkInterfaces)
                if (nic.Primary == true)
                    templateVmNicId = nic.Id;

            var tempNic = await armClient.GetNetworkInterfaceResource(templateVmNicId).GetAsync();
            // The temporary NIC joins the subnet of that NIC's first IP configuration.
            var tempNicSubnetId = tempNic.Value.Data.IPConfigurations.First().Subnet.Id;

            // create temp NIC with accelerated networking if the gallery definition supports it
            var nicData = new NetworkInterfaceData();
            // The template VM's extended location and region are reused so the NIC can attach to a
            // VM placed in the same spot.
            nicData.ExtendedLocation = templateVmArm.Value.Data.ExtendedLocation;
            nicData.Location = templateVmArm.Value.Data.Location;
            // Accelerated networking follows the gallery definition feature read earlier, not the
            // template NIC's own setting.
            nicData.EnableAcceleratedNetworking = isAcceleratedMachine;
            // A single primary IP configuration is all the temporary VM gets; no public IP is
            // attached.
            nicData.IPConfigurations.Add(new NetworkInterfaceIPConfigurationData
            {
                Name = "primary",
                Subnet = new SubnetData { Id = tempNicSubnetId },
                Primary = true
            });

            foreach (var kvp in tags)
                try
                {
                    nicData.Tags.Add(kvp.Key, kvp.Value);
                }
                catch
                {
                }

            // create temporary NIC in same resource group as the source VM
            tempNicArm = await rgVmOfTemplate.Value.GetNetworkInterfaces().CreateOrUpdateAsync(
                WaitUntil.Completed,
                "nic-" + tempName,
                nicData);

            if (!string.IsNullOrEmpty(templateVmArm.Value.Data?.Plan?.Name))
                await LogAsync($"Detected VM plan: {templateVmArm.Value.Data.Plan.Publisher}");

            // patch the temporary disk to allow accelerated network support
            if (isAcceleratedMachine)
            {
                // Marks the temporary disk as accelerated-network capable to match the NIC; a
                // failure is only logged and imaging carries on.
                try
                {
                    var disk = await armClient.GetManagedDiskResource(new ResourceIdentifier(tempDiskArm.Value.Id)).GetAsync();
                    await disk.Value.UpdateAsync(WaitUntil.Completed, new ManagedDiskPatch { SupportedCapabilities = new SupportedCapabilities { AcceleratedNetwork = true } });
                }
                catch (Exception ex)
                {
                    await LogAsync($"Cannot patch the temporary OS disk to enable accelerated network: {ex.Message}");
                }
            }

            // create a VM to attach the disk
            var vmData = new VirtualMachineData(new AzureLocation(templateVm.Value.Data.Location));
            // Security profile, size, license type and additional capabilities are copied from the
            // template VM so the temporary VM matches it; for example, a trusted-launch template
            // yields a trusted-launch temporary VM.
            vmData.LicenseType = templateVm.Value.Data.LicenseType;
            vmData.SecurityProfile = templateVm.Value.Data.SecurityProfile;
            vmData.HardwareProfile = templateVm.Value.Data.HardwareProfile;
            vmData.AdditionalCapabilities = templateVm.Value.Data.AdditionalCapabilities;
            vmData.Plan = vmPlan;
            vmData.NetworkProfile = new VirtualMachineNetworkProfile
            {
                NetworkInterfaces =
                {
                    new VirtualMachineNetworkInterfaceReference
                    {
                        // With DeleteOption Delete, Azure removes this NIC when the temporary VM
                        // is deleted.
                        DeleteOption = ComputeDeleteOption.Delete,
                        Primary = true,
                        Id = tempNicArm.Value.Id
                    }
                }
            };
            // The temporary disk is attached as is rather than built from an image, and the OS
            // type is fixed to Windows.
            vmData.StorageProfile = new VirtualMachineStorageProfile
            {
                OSDisk = new VirtualMachineOSDisk(DiskCreateOptionType.Attach)
                {
                    ManagedDisk = new VirtualMachineManagedDisk { Id = new ResourceIdentifier(tempDiskArm.Value.Id) },
                    OSType = SupportedOperatingSystemType.Windows
                }
            };

            // Only set when the template VM reported a controller type; otherwise Azure's default
            // applies.
            if (diskControllerType.HasValue) vmData.StorageProfile.DiskControllerType = diskControllerType;

            foreach (var kvp in tags)
                try
                {
                    vmData.Tags.Add(kvp.Key, kvp.Value);
                }
                catch
                {
                }

            if (isTrustedLaunch)
                await LogAsync("Creating secure-boot enabled temporary VM for generalization");
            else
                await LogAsync("Creating temporary VM for generalization");

            // create a temporary VM using the disk of the machine
            var tempVmOperation = await rgVmOfTemplate.Value.GetVirtualMachines().CreateOrUpdateAsync(
                WaitUntil.Completed,
                tempName,
                vmData);

            // A fresh GET supplies the temporary VM's id and data, used for the script run, power
            // polling, gallery source and cleanup.
            tempVm = await tempVmOperation.Value.GetAsync();

            #region Run the temporary machine

            // StrongGeneralizing only changes this log text and the -StrongGeneralize parameter
            // passed to the script.
            await LogAsync("Applying local script engine and generalizing VM" + (config.StrongGeneralizing ? " (strong generalization)" : ""));

            // run the command on the temporary machine
            var commandFileContent = await File.ReadAllLinesAsync(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Scripts", "SYDELIX-WVD-Image-Processing.ps1"));

            // The script file is read from the Scripts folder under the application base directory
            // on every run. If that file is absent, File.ReadAllLinesAsync throws
            // FileNotFoundException and the catch below cleans up.
            var command = new HydraShared.RunCommandInput
            {
                CommandId = "RunPowerShellScript",
                Script = new List<string>(commandFileContent),

                Parameters = new List<HydraShared.RunCommandInputParameter>
                {
                    new("-Mode", "Generalize"),
                    new("-StrongGeneralize", config.StrongGeneralizing ? "1" : "0")
                }
            };

            // When license configuration carries alternative download URLs for the agent and
            // bootloader, they are encoded with Tools.EncodeTo64 and passed as the parameters
            // ending in 64.
            if (HydraLicense.ProductInteractionHydra?.ConfigData != null)
            {
                if (!string.IsNullOrEmpty(HydraLicense.ProductInteractionHydra.ConfigData.AltAvdAgentDownloadUrl))
                    command.Parameters.Add(new HydraShared.RunCommandInputParameter("-AltAvdAgentDownloadUrl64", Tools.EncodeTo64(HydraLicense.ProductInteractionHydra.ConfigData.AltAvdAgentDownloadUrl)));
                if (!string.IsNullOrEmpty(HydraLicense.ProductInteractionHydra.ConfigData.AltAvdBootloaderDownloadUrl))
                    command.Parameters.Add(new HydraShared.RunCommandInputParameter("-AltAvdBootloaderDownloadUrl64", Tools.EncodeTo64(HydraLicense.ProductInteractionHydra.ConfigData.AltAvdBootloaderDownloadUrl)));
            }

            // run the command on the machine
            var tempVmWorker = new Wvd.VmWorker(authScene, config.ServiceDomainUser, config.ServiceDomainPwEncrypted);
            // The script runs through the VM worker against the temporary VM; its result chooses
            // between the failure branch below and the power-off wait.
            var scriptResult = await tempVmWorker.RunCommandAsync(tempVm.Value.Id, command, false, true, correlation);

            // A failed script run ends the action as Failed without throwing, so this path skips
            // the save at the end of the method.
            if (!scriptResult.Success)
            {
                await LogAsync($"An error occurred running the script: {scriptResult.Message}");

                // With the debug flag, the temporary VM, disk and NIC are kept for inspection,
                // with the VM deallocated, and only the snapshot is removed.
                if (Config.GlobalConfig.DebugDontDeallocateVmIfImagingFailed)
                {
                    await LogAsync("Deallocate temp VM for further debugging");

                    try
                    {
                        await tempVm.Value.DeallocateAsync(WaitUntil.Completed);
                    }
                    catch
                    {
                    }

                    try
                    {
                        await snapshotArm.Value.DeleteAsync(WaitUntil.Completed);
                    }
                    catch
                    {
                    }

                    action.State = ActionState.Failed;
                    return;
                }

                // bad practice but we want to clean up
                await LogAsync("Cleaning up");

                // Each deletion has its own try so one failure does not stop the others. The VM
                // goes first because the disk and NIC stay attached to it until it is gone.
                try
                {
                    await tempVm.Value.DeleteAsync(WaitUntil.Completed);
                }
                catch
                {
                }

                try
                {
                    await tempNicArm.Value.DeleteAsync(WaitUntil.Completed);
                }
                catch
                {
                }

                try
                {
                    await snapshotArm.Value.DeleteAsync(WaitUntil.Completed);
                }
                catch
                {
                }

                try
                {
                    await tempDiskArm.Value.DeleteAsync(WaitUntil.Completed);
                }
                catch
                {
                }

                // Even on failure, a session-host template gets its PowerOn action queued.
                if (vmIsSessionHost)
                {
                    await LogAsync("Starting and stopping master while the master is a known session host");
                    await HydraShared.Entities.Repository.ActionSetOrUpdateAsync(powerOnAction);
                }

                action.State = ActionState.Failed;
                return;
            }

            // wait until the script has powered off the temporary VM
            powerState = AzureVmPowerState.Unknown;
            // Polls every 10 seconds for up to 60 minutes until the script has shut the temporary
            // VM down to Stopped. The first pass skips the check because powerState starts as
            // Unknown. Deallocating or Deallocated aborts as well, since only Stopped is taken as
            // the sign that the script finished; both cases throw into the catch below.
            var powerOffStartTime = DateTime.UtcNow;
            while (powerState != AzureVmPowerState.Stopped)
            {
                if (powerState is AzureVmPowerState.Deallocating or AzureVmPowerState.Deallocated || powerOffStartTime.AddMinutes(60) < DateTime.UtcNow)
                    throw new Exception($"The temporary VM was not powered off by the generalizing script (power state: {powerState})");
                await LogAsync("Waiting for the temporary VM (power off)");
                powerState = await Tools.Az.GetPowerStateArmAsync((tempVm, null, null), correlation);
                await Task.Delay(10000);
            }

            await LogAsync("Deallocating temporary VM");
            // The VM is deallocated before Generalize, which marks it as generalized in Azure so
            // an image can be captured from it.
            await tempVm.Value.DeallocateAsync(WaitUntil.Completed);

            // generalize
            await LogAsync("Finalizing temporary VM");
            await tempVm.Value.GeneralizeAsync();

            #endregion

            // is the target VM gen2?
            var hyperVGeneration = "V1";
            // This string only feeds the Azure Local image data; managed images take the disk's
            // HyperVGeneration directly.
            if (tempDiskArm.Value.Data.HyperVGeneration == Azure.ResourceManager.Compute.Models.HyperVGeneration.V2)
                hyperVGeneration = "V2";

            // managed image
            if (useImageCopy || !(isTrustedLaunch || config.HciLocationRemoveImageAfterCopying || config.SharedImageGalleryDefinitionRemoveImageAfterCopying || isConfidentialVm))
            {
                // A managed image is made when it feeds the gallery copy, or when the VM is
                // neither trusted-launch nor confidential and no remove-after-copy option is set.
                // For example, a standard VM with no other target gets one, while a trusted-launch
                // VM going to a gallery does not.
                tags["AVD.Type"] = "Image";

                // remove an existing image with the same name
                try
                {
                    // An image with the target name in the image resource group is deleted first,
                    // since the name is reused. When none exists the GET throws; that is the
                    // normal path, and the exception is still passed to the service-principal
                    // check.
                    var existingImage = await armClient.GetDiskImageResource(new ResourceIdentifier($"{config.ImageResourceGroupId}/providers/Microsoft.Compute/images/{targetImageName}")).GetAsync();
                    await LogAsync("Remove existing image");
                    await existingImage.Value.DeleteAsync(WaitUntil.Completed);
                }
                catch (Exception ex)
                {
                    // may indicate SPN error
                    await authScene.ServicePrincipalInvalidLoggingTest(ex);
                }

                await LogAsync("Creating image");

                // The image is captured from the generalized temporary VM, in the template VM's
                // region, carrying the tags with AVD.Type set to Image.
                var diskImageData = new DiskImageData(templateVmArm.Value.Data.Location);
                diskImageData.HyperVGeneration = tempDiskArm.Value.Data.HyperVGeneration;
                diskImageData.SourceVirtualMachineId = tempVm.Value.Id;
                foreach (var kvp in tags)
                    try
                    {
                        diskImageData.Tags.Add(kvp.Key, kvp.Value);
                    }
                    catch
                    {
                    }

                // Created in the configured image resource group under the target name freed by
                // the delete above.
                var imageOperation = await rgOfImage.Value.GetDiskImages().CreateOrUpdateAsync(WaitUntil.Completed, targetImageName, diskImageData);

                // Only the copy path needs the image id, both as the gallery source and for the
                // optional delete after copying.
                if (useImageCopy)
                    imageAzResourceId = imageOperation.Value.Id;

                await LogAsync($"Image ready: Image {targetImageName}");
                // get a list of all older images of the source VM
                if (config.ImageKeepVersions > 0)
                {
                    // Finds earlier managed images of the same source VM in the new image's
                    // subscription, recognised by the creator, source VM and creation-time tags.
                    // The new image is excluded, and results are sorted oldest first by
                    // AVD.CreatedAt.
                    var query =
                        $$"""
                          resources
                          | where type == "microsoft.compute/images" and subscriptionId=="{{Tools.Az.GetPartOfId(imageOperation.Value.Id, 2)}}" and not(isnull(tags["AVD.Create"])) and not(isnull(tags["AVD.SourceVM"])) and not(isnull(tags["AVD.CreatedAt"])) and not(id=~"{{imageOperation.Value.Id}}") and tags["AVD.Create"]=~"AVDAdminPro" and tags["AVD.SourceVM"]=~"{{config.VmResourceId}}"
                          | order by tostring(tags["AVD.CreatedAt"]) asc 
                          | project Id=id, Description=tostring(tags["AVD.CreatedAt"]), Name=name
                          """;

                    // Results come back as simple records; Description holds the creation time
                    // from the projection.
                    var trRes = await new ResourceGraphClass(authScene, _logger).QueryResourceGraph<GeneralResourceClassSimple>(query);

                    // Deletes the oldest Count minus ImageKeepVersions entries. For example, 5
                    // older images with a keep value of 2 deletes indices 0 to 2, leaving 2 older
                    // images besides the new one. Deletes are only started, and errors are
                    // ignored.
                    if (trRes != null && trRes.Count > config.ImageKeepVersions)
                    {
                        for (var i = 0; i < trRes.Count - config.ImageKeepVersions; i++)
                        {
                            await LogAsync($"Try to delete older image {Tools.Az.GetPartOfId(trRes[i].Id, 8)}");
                            try
                            {
                                var di = armClient.GetDiskImageResource(new ResourceIdentifier(trRes[i].Id));
                                await di.DeleteAsync(WaitUntil.Started);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }

            // shared image definition
            if (isSharedManagedDisk)
            {
                // For the gallery version, the source is the intermediate managed image on the
                // copy path and the generalized temporary VM otherwise.
                var deploymentSuffix = config.SharedImageGalleryDefinitionShallowReplication ? " with shallow replication" : "";

                if (useImageCopy)
                {
                    await LogAsync($"Copy image to Azure Compute gallery{deploymentSuffix}");
                }
                else
                {
                    await LogAsync($"Creating image directly into Azure Compute gallery{deploymentSuffix}");
                }

                // determine name if main version
                var sigVersionname = "0.0.0";
                // Version names have three numeric parts. Date naming uses the UTC date as
                // year.month.day without leading zeros; otherwise 0.0.0 is the first version and
                // later ones count up from the highest existing one. The placeholder ---- matches
                // no version name, so the query excludes nothing unless date naming puts today's
                // name there.
                var overwriteNameWithNumbers = "----";
                if (config.SharedImageGalleryDateNaming)
                {
                    sigVersionname = DateTime.UtcNow.ToString("yyyy.M.d");
                    overwriteNameWithNumbers = sigVersionname;
                }

                // find maximum for version naming
                var versionQuery =
                    $$"""
                      resources
                      | where type == "microsoft.compute/galleries/images/versions" and id startswith "{{config.SharedImageGalleryDefinitionId}}/" and name!="{{overwriteNameWithNumbers}}"
                      | project Id=id, Name=name, A=split(name,".")[0], B=split(name,".")[1], C=split(name,".")[2]
                      | extend Num=A*1000000000000+B*100000000+C*10000
                      | order by Num desc
                      """;

                // The query lists versions under the definition, highest first, ranking a name
                // A.B.C as A*10^12 + B*10^8 + C*10^4, so 2.0.0 ranks above 1.99.99.
                var trRes = await new ResourceGraphClass(authScene, _logger).QueryResourceGraph<GeneralResourceClassSimple>(versionQuery);

                // Date naming keeps the date name even when versions exist, and with no versions
                // at all 0.0.0 stays.
                if (trRes != null && trRes.Count > 0 && !config.SharedImageGalleryDateNaming)
                {
                    // Increments the highest version with each lower part capped at 99: 1.2.3
                    // becomes 1.2.4, 1.2.99 becomes 1.3.0 and 1.99.99 becomes 2.0.0. This relies
                    // on the top name having three numeric parts.
                    var maxMain = int.Parse(trRes[0].Name.Split(".")[0]);
                    var maxSub1 = int.Parse(trRes[0].Name.Split(".")[1]);
                    var maxSub2 = int.Parse(trRes[0].Name.Split(".")[2]);

                    if (maxSub2 < 99)
                    {
                        maxSub2++;
                    }
                    else if (maxSub1 < 99)
                    {
                        maxSub1++;
                        maxSub2 = 0;
                    }
                    else
                    {
                        maxMain++;
                        maxSub1 = 0;
                        maxSub2 = 0;
                    }

                    sigVersionname = $"{maxMain}.{maxSub1}.{maxSub2}";
                }

                await LogAsync($"Creating image to shared image definition {Tools.Az.GetPartOfId(config.SharedImageGalleryDefinitionId, 10)} with version name {sigVersionname}");

                // Regional Replica Count is set to 1
                var tr = new List<TargetRegion>();
                // Only confidential disk security types get OS disk encryption settings on the
                // target regions. The disk security type maps to the matching
                // ConfidentialVmEncryptionType, with platform-key disk encryption as the starting
                // value, and a trusted-launch disk leaves ei null.
                EncryptionImages? ei = null;
                if (tempDiskArm is { Value.Data.SecurityProfile: not null } && tempDiskArm.Value.Data.SecurityProfile.SecurityType != null)
                {
                    var tmpDiskSecType = tempDiskArm.Value.Data.SecurityProfile.SecurityType.Value;
                    var diskEncTyp = ConfidentialVmEncryptionType.EncryptedWithPmk;
                    if (tmpDiskSecType == DiskSecurityType.ConfidentialVmDiskEncryptedWithPlatformKey)
                        diskEncTyp = ConfidentialVmEncryptionType.EncryptedWithPmk;
                    if (tmpDiskSecType == DiskSecurityType.ConfidentialVmGuestStateOnlyEncryptedWithPlatformKey)
                        diskEncTyp = ConfidentialVmEncryptionType.EncryptedVmGuestStateOnlyWithPmk;
                    if (tmpDiskSecType == DiskSecurityType.ConfidentialVmNonPersistedTPM)
                        diskEncTyp = ConfidentialVmEncryptionType.NonPersistedTPM;
                    if (tmpDiskSecType != DiskSecurityType.TrustedLaunch)
                        // only confidential VM need encryption
                        ei = new EncryptionImages
                        {
                            OSDiskImage = new OSDiskImageEncryption
                            {
                                SecurityProfile = new OSDiskImageSecurityProfile { ConfidentialVmEncryptionType = diskEncTyp }
                            }
                        };
                }

                // Shallow replication skips the configured regions, so only the source region is
                // published; otherwise each configured region gets one Standard LRS replica.
                if (!config.SharedImageGalleryDefinitionShallowReplication)
                    foreach (var location in config.SharedImageGalleryDefinitionIdRegions)
                    {
                        // update target regions
                        tr.Add(new TargetRegion(location)
                        {
                            RegionalReplicaCount = 1, StorageAccountType = Azure.ResourceManager.Compute.Models.ImageStorageAccountType.StandardLrs, Encryption = ei
                        });
                    }

                try
                {
                    // Versions are tagged ImageVersion instead of Image or Temporary-Imaging.
                    tags["AVD.Type"] = "ImageVersion";
                }
                catch
                {
                }

                GalleryArtifactVersionFullSource? gs = null;
                if (useImageCopy)
                {
                    gs = new GalleryArtifactVersionFullSource
                    {
                        Id = new ResourceIdentifier(imageAzResourceId)
                    };
                }
                else
                {
                    // On the direct path the version is captured from the generalized temporary VM
                    // itself, which is how trusted-launch and confidential images reach the
                    // gallery.
                    gs = new GalleryArtifactVersionFullSource
                    {
                        VirtualMachineId = tempVm.Value.Data.Id
                    };
                }

                // The version is created in the temporary VM's region with one Standard LRS
                // replica by default.
                var galleryImageVersionData = new GalleryImageVersionData(tempVm.Value.Data.Location)
                {
                    PublishingProfile = new GalleryImageVersionPublishingProfile
                    {
                        StorageAccountType = Azure.ResourceManager.Compute.Models.ImageStorageAccountType.StandardLrs,
                        ReplicaCount = 1
                    },
                    StorageProfile = new GalleryImageVersionStorageProfile
                    {
                        GallerySource = gs
                    }
                };
                foreach (var kvp in tags)
                    try
                    {
                        galleryImageVersionData.Tags.Add(kvp.Key, kvp.Value);
                    }
                    catch
                    {
                    }

                // update the target region with the template location
                TargetRegion? trMainTargetRegionOfTemporaryDisk = new TargetRegion(templateVm.Value.Data.Location)
                {
                    RegionalReplicaCount = 1, StorageAccountType = Azure.ResourceManager.Compute.Models.ImageStorageAccountType.StandardLrs, Encryption = ei
                };
                bool foundLocationSetting;
                // only add the source region if not already in the list
                foundLocationSetting = false;
                // The configured regions are copied in order, and the template VM's region is
                // appended only if none of them matches it case-insensitively. For example,
                // regions westeurope and northeurope with a template in WestEurope add nothing
                // more.
                foreach (var trItem in tr)
                {
                    galleryImageVersionData.PublishingProfile.TargetRegions.Add(trItem);
                    if (string.Equals(trItem.Name, trMainTargetRegionOfTemporaryDisk.Name, StringComparison.CurrentCultureIgnoreCase))
                        foundLocationSetting = true;
                }

                if (!foundLocationSetting)
                    // only if the target location is not in the list of destination regions already
                    galleryImageVersionData.PublishingProfile.TargetRegions.Add(trMainTargetRegionOfTemporaryDisk);

                // turn on shallow replication in the publishing profile
                if (config.SharedImageGalleryDefinitionShallowReplication)
                    galleryImageVersionData.PublishingProfile.ReplicationMode = GalleryReplicationMode.Shallow;

                // remove duplicate version
                if (config.SharedImageGalleryDateNaming)
                {
                    // With date naming, a version made earlier the same UTC day has the same name,
                    // so it is deleted before the new one is created; any failure here is ignored
                    // and left to the create call.
                    try
                    {
                        var imageversion = await galleryImage.Value.GetGalleryImageVersions().GetIfExistsAsync(sigVersionname);
                        if (imageversion is { HasValue: true })
                        {
                            await imageversion.Value.DeleteAsync(WaitUntil.Completed);
                            await LogAsync("Removing the same version from today (UTC)");
                        }
                    }
                    catch
                    {
                    }
                }

                // create the image version
                await galleryImage.Value.GetGalleryImageVersions().CreateOrUpdateAsync(WaitUntil.Completed, sigVersionname, galleryImageVersionData);

                // Prunes from the end of the version list, which holds the lowest versions. With 5
                // older versions and a keep value of 3, trRes[4] then trRes[3] are deleted. The
                // new version is not in this list, so the keep value counts older versions
                // alongside it, and deletes are only started.
                if (config.SharedImageKeepVersions > 0)
                {
                    if (trRes is { Count: > 0 })
                    {
                        for (var i = 0; i < trRes.Count - config.SharedImageKeepVersions; i++)
                        {
                            var rd = trRes[trRes.Count - 1 - i];
                            await LogAsync($"Try to delete older image version {rd.Name}");

                            try
                            {
                                var diskImg = armClient.GetGalleryImageVersionResource(new ResourceIdentifier(rd.Id));
                                await diskImg.DeleteAsync(WaitUntil.Started);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }

            // hybrid image
            if (isHciLocation)
            {
                // For Azure Local, the temporary disk is shared through a read SAS and Azure Local
                // imports the image from that URI.
                Response<ResourceGroupResource>? rgHciImage = null;
                ArmOperation<Azure.ResourceManager.Hci.GalleryImageResource>? hciImageOperation = null;

                try
                {
                    await LogAsync("Uploading disk image to Azure Local (long running operation)");
                    tags["AVD.Type"] = "HCI-Image";

                    // The custom location resource supplies the region. The image goes into the
                    // image resource group when it shares the location's subscription, otherwise
                    // into the resource group named by the leading parts of the location id.
                    var hciLocation = await armClient.GetGenericResource(new ResourceIdentifier(config.HciLocationId)).GetAsync();

                    // store the image in the image resource group if it is in the same subscription as the location
                    if (Tools.Az.GetSubscriptionFromId(config.HciLocationId).Equals(Tools.Az.GetSubscriptionFromId(config.ImageResourceGroupId), StringComparison.CurrentCultureIgnoreCase))
                        rgHciImage = await armClient.GetResourceGroupResource(new ResourceIdentifier(config.ImageResourceGroupId)).GetAsync();
                    else
                        rgHciImage = await armClient.GetResourceGroupResource(new ResourceIdentifier(Tools.Az.GetPartsOfId(config.HciLocationId, 4))).GetAsync();

                    // Read access lasts 43200 seconds, i.e. 12 hours; it is revoked below whether
                    // or not the upload succeeded.
                    var accessUri = await tempDiskArm.Value.GrantAccessAsync(WaitUntil.Completed, new GrantAccessData(AccessLevel.Read, 43200));

                    var hciImageData = new Azure.ResourceManager.Hci.GalleryImageData(hciLocation.Value.Data.Location);
                    // The image is bound to the custom location through its lowercased id.
                    hciImageData.ExtendedLocation = new Azure.ResourceManager.Hci.Models.ArcVmExtendedLocation
                    {
                        ExtendedLocationType = Azure.ResourceManager.Hci.Models.ArcVmExtendedLocationType.CustomLocation,
                        Name = config.HciLocationId.ToLower()
                    };
                    // Generation V2 when the temporary disk reported V2, otherwise V1.
                    hciImageData.HyperVGeneration = hyperVGeneration.Equals("V2", StringComparison.CurrentCultureIgnoreCase) ? Azure.ResourceManager.Hci.Models.HyperVGeneration.V2 : Azure.ResourceManager.Hci.Models.HyperVGeneration.V1;
                    hciImageData.OSType = Azure.ResourceManager.Hci.Models.OperatingSystemType.Windows;
                    hciImageData.ImagePath = accessUri.Value.AccessSas;

                    // The source dictionary has unique keys, so no two Add calls from it can clash
                    // here.
                    foreach (var kvp in tags) hciImageData.Tags.Add(kvp);

                    // the upload can be reported as in progress - retry until done
                    var retries = 30;
                    // Every failed create is treated as an upload still in progress: the code
                    // waits 60 seconds and retries. retries is decremented after each attempt, so
                    // the 31st consecutive failure is rethrown after about 30 minutes of waiting.
                    bool retry;
                    do
                    {
                        retry = false;
                        try
                        {
                            hciImageOperation = await Azure.ResourceManager.Hci.HciExtensions.GetGalleryImages(rgHciImage.Value).CreateOrUpdateAsync(WaitUntil.Completed, targetImageName, hciImageData);
                        }
                        catch (Exception e)
                        {
                            if (retries < 1)
                                throw e;

                            retry = true;
                            await LogAsync("Uploading image to Azure Local (operation in progress)");
                            await Task.Delay(60000);
                        }

                        retries--;
                    } while (retry);
                }
                catch (Exception e)
                {
                    // An upload failure is recorded on the action but does not throw; imageFailed
                    // marks the run Failed at the end, after the SAS is revoked and the temporary
                    // resources are cleaned up.
                    await LogAsync($"The download of the disk image from Azure Local failed: {e.Message}");
                    action.Result += $"An error occurred: {e.Message}\n";
                    action.Exception = e.StackTrace;
                    imageFailed = true;
                }

                try
                {
                    // Ends the SAS access; the disk itself is deleted later in cleanup.
                    await tempDiskArm.Value.RevokeAccessAsync(WaitUntil.Completed);
                }
                catch (Exception)
                {
                }

                if (imageFailed)
                {
                    // Tries to remove the image resource left by the failed upload; any error is
                    // ignored.
                    try
                    {
                        await LogAsync("Imaging failed. Try to remove failed image");
                        await hciImageOperation.Value.DeleteAsync(WaitUntil.Started);
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    await LogAsync($"HCI image ready: Image {targetImageName}");

                    try
                    {
                        // Lists the Azure Local gallery images of this source VM on the same
                        // custom location, oldest first; the new image is part of this list.
                        var query =
                            $$"""
                              resources
                              | where type =~ "microsoft.azurestackhci/galleryimages" and extendedLocation.name=~"{{config.HciLocationId}}" and tags["AVD.SourceVM"]=~"{{config.VmResourceId}}" | order by tostring(tags["AVD.CreatedAt"]) asc 
                              | project Id=id, Description=tostring(tags["AVD.CreatedAt"]), Name=name
                              """;

                        var trRes = await new ResourceGraphClass(authScene, _logger).QueryResourceGraph<GeneralResourceClassSimple>(query);

                        // Deletes the oldest Count minus keep images, each in its own background
                        // task. For example, 4 images with a keep value of 3 removes only the
                        // oldest one.
                        if (config.HciLocationImageKeepVersions > 0 && trRes.Count > config.HciLocationImageKeepVersions)
                            for (var i = 0; i < trRes.Count - config.HciLocationImageKeepVersions; i++)
                            {
                                var oldImage = trRes[i];
                                await LogAsync($"Try to delete older HCI image version {oldImage.Name}");

                                // StartNew with an async lambda returns once the lambda reaches
                                // its first await, so these deletions run on without being
                                // awaited.
                                _ = Task.Factory.StartNew(async () =>
                                {
                                    try
                                    {
                                        var hciImage = await Azure.ResourceManager.Hci.HciExtensions.GetGalleryImageAsync(rgHciImage.Value, oldImage.Name);
                                        await hciImage.Value.DeleteAsync(WaitUntil.Completed);
                                    }
                                    catch
                                    {
                                    }
                                });
                            }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // The temporary VM, NIC, snapshot and disk are deleted in that order in a background
            // task that is not awaited, so the action finishes without waiting for them.
            await LogAsync("Cleaning up");

            // remove the temporary resources in the background
            _ = Task.Factory.StartNew(async () =>
            {
                // remove VM
                if (tempVm != null)
                    try
                    {
                        // Deleting the VM first frees the attached disk for the later disk delete.
                        await tempVm.Value.DeleteAsync(WaitUntil.Completed);
                    }
                    catch
                    {
                    }

                // remove NIC
                if (tempNicArm != null)
                    try
                    {
                        await tempNicArm.Value.DeleteAsync(WaitUntil.Completed);
                    }
                    catch
                    {
                    }

                // remove snapshot
                if (snapshotArm != null)
                    try
                    {
                        await snapshotArm.Value.DeleteAsync(WaitUntil.Completed);
                    }
                    catch
                    {
                    }

                // remove temporary disk
                if (tempDiskArm != null)
                    try
                    {
                        await tempDiskArm.Value.DeleteAsync(WaitUntil.Completed);
                    }
                    catch
                    {
                    }

                // deallocate master VM
                if (templateVmArm != null && templateVmArm.Value.HasData)
                    try
                    {
                        // The template VM is deallocated once more, so it ends deallocated even if
                        // a script run left it running.
                        await templateVmArm.Value.DeallocateAsync(WaitUntil.Completed);
                    }
                    catch
                    {
                    }
            });

            // handling of the master VM
            if (vmIsSessionHost)
            {
                // The session-host template gets its PowerOn action queued after a successful run
                // too.
                await LogAsync("Starting and stopping master while the master is a known session host");
                await HydraShared.Entities.Repository.ActionSetOrUpdateAsync(powerOnAction);
            }

            // remove the custom image after copying if not required
            if (useImageCopy && !string.IsNullOrEmpty(imageAzResourceId) && (config.HciLocationRemoveImageAfterCopying || config.SharedImageGalleryDefinitionRemoveImageAfterCopying))
            {
                // With a remove-after-copy option set, the intermediate managed image is deleted
                // once the gallery version exists.
                await LogAsync("Deleting custom image");
                try
                {
                    var diskImg = armClient.GetDiskImageResource(new ResourceIdentifier(imageAzResourceId));
                    await diskImg.DeleteAsync(WaitUntil.Completed);
                }
                catch (Exception)
                {
                }
            }

            await LogAsync("Done");

            // A failed Azure Local upload still lets the other targets and the cleanup run, but
            // the action ends as Failed.
            if (imageFailed)
                action.State = ActionState.Failed;
            else
                action.State = ActionState.Completed;
        }
        catch (Exception ex)
        {
            // may indicate SPN error
            await authScene.ServicePrincipalInvalidLoggingTest(ex);

            // Any exception from the imaging steps lands here: it is logged, recorded on the
            // action and, after cleanup, rethrown.
            ILoggerExtensions.LogError(_logger, ex, $"{templateVmArm.Value.Data.Name}: An error occurred: {ex.Message}", action.Scene, "VmCreateImage");
            action.Result += $"An error occurred: {ex.Message}\n";
            action.Exception = ex.StackTrace;
            action.State = ActionState.Failed;

            // The debug flag keeps the temporary resources for inspection: it deallocates the
            // temporary VM, deletes only the snapshot, and returns without rethrowing.
            if (Config.GlobalConfig.DebugDontDeallocateVmIfImagingFailed)
            {
                await LogAsync("Deallocate temp VM for further debugging");
                if (tempVm != null)
                    await tempVm.Value.DeallocateAsync(WaitUntil.Completed);

                try
                {
                    await snapshotArm.Value.DeleteAsync(WaitUntil.Completed);
                }
                catch
                {
                }

                action.State = ActionState.Failed;
                return;
            }

            // Same cleanup order as the script-failure branch, with the VM first since the disk
            // and NIC are attached to it.
            await LogAsync("Cleaning up");

            try
            {
                await tempVm.Value.DeleteAsync(WaitUntil.Completed);
            }
            catch
            {
            }

            try
            {
                await tempNicArm.Value.DeleteAsync(WaitUntil.Completed);
            }
            catch
            {
            }

            try
            {
                await snapshotArm.Value.DeleteAsync(WaitUntil.Completed);
            }
            catch
            {
            }

            try
            {
                await tempDiskArm.Value.DeleteAsync(WaitUntil.Completed);
            }
            catch
            {
            }

            // remove NIC - Azure may block the deletion for some time
            if (tempNicArm != null && tempNicArm.HasValue)
            {
                // If a NIC delete fails with a message mentioning seconds, Azure is still holding
                // the NIC, so the code waits 181 seconds and tries once more; any other error is
                // only logged.
                try
                {
                    await tempNicArm.Value.DeleteAsync(WaitUntil.Completed);
                }
                catch (Exception nicEx)
                {
                    await authScene.ServicePrincipalInvalidLoggingTest(nicEx);

                    if (nicEx.Message.Contains("seconds"))
                    {
                        await LogAsync("Have to wait for 3 minutes before the NIC can be deleted");
                        await Task.Delay(181000);

                        try
                        {
                            await tempNicArm.Value.DeleteAsync(WaitUntil.Completed);
                        }
                        catch (Exception retryEx)
                        {
                            await LogAsync($"Cannot delete NIC: {retryEx.Message}");
                        }
                    }
                    else
                    {
                        await LogAsync($"Cannot delete NIC: {nicEx.Message}");
                    }
                }
            }

            // remove snapshot
            if (snapshotArm != null)
                try
                {
                    await snapshotArm.Value.DeleteAsync(WaitUntil.Completed);
                }
                catch
                {
                }

            // remove temporary disk
            if (tempDiskArm != null)
                try
                {
                    await tempDiskArm.Value.DeleteAsync(WaitUntil.Completed);
                }
                catch
                {
                }

            // deallocate master VM
            if (templateVmArm != null && templateVmArm.Value.HasData)
                try
                {
                    // Leaves the template VM deallocated after a failed run as well.
                    await templateVmArm.Value.DeallocateAsync(WaitUntil.Completed);
                }
                catch
                {
                }

            // handling of the master VM
            if (vmIsSessionHost)
            {
                // Even after an exception, a session-host template gets its PowerOn action queued
                // before the rethrow.
                await LogAsync("Starting and stopping master while the master is a known session host");
                await HydraShared.Entities.Repository.ActionSetOrUpdateAsync(powerOnAction);
            }

            // The exception is rethrown after cleanup, so the save below is skipped on this path.
            throw ex;
        }

        // Saves the final State and any Result; only a run that leaves the try block normally
        // reaches this line.
        await HydraShared.Entities.Repository.ActionSetOrUpdateAsync(action);
    }
}
