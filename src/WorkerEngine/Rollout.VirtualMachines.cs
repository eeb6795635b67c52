/*
 * Creates one Azure virtual machine for a rollout correlation and waits until Azure reports that
 * it has finished provisioning. It locks the item and makes sure a reservation exists for the
 * correlation and VM. It finds a worker service when the reservation does not have one yet. It
 * then builds the VM definition, runs policies over it, stamps it with tracking tags and starts
 * the create through that service's ARM client. After that it polls the VM's provisioning state
 * every minute and gives up after forty minutes. The job, audit log, status notifications and
 * background queue are updated along the way, and any exception becomes an error result.
 */
using Azure.Core;
using Azure.Identity;
using Azure.ResourceManager;
using Azure.ResourceManager.Compute;
using Azure.ResourceManager.Compute.Models;
using Azure.ResourceManager.Hci;
using Azure.ResourceManager.HybridCompute;
using Azure.ResourceManager.Resources;
using Azure.ResourceManager.Monitor;
using Azure.Security.KeyVault.Keys;
using Azure.Security.KeyVault.Secrets;
using Azure.Security.KeyVault.Keys.Cryptography;
using HydraShared;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Azure.ResourceManager.Network;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Serialization;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using Hydra;
using Azure;

namespace WorkerEngine
{
    public partial class Rollout : HydraShared.RolloutClass
    {
        /// <summary>
        /// Returns a Result whose Data is the queue item on success. On a missing service the
        /// Result has ErrorOut set and Data holds the queue item; on a failed or timed-out
        /// provisioning, or an exception, ErrorOut is set and Data holds vmName. quotaResourceIds
        /// ends up under "queryIds" in the query tags only when such a property exists on the VM
        /// data.
        /// </summary>
        async Task<Hydra.Result> RolloutVirtualMachine(string vmName, Correlation correlation, HydraShared.Entities.DeploymentType targetDeploymentType, string quotaResourceIds = "", string assignToUser = null)
        {
            string myName = nameof(RolloutVirtualMachine);

            bool isDebug = Common.IsRunningInDebug();

            // This check runs before the item is locked, so an early error exit here leaves no
            // lock taken.
            if (await isReturnWithError(false, myName)) return new Hydra.Result { ErrorOut = true, ErrorDetails = new List<ErrorActual> { new ErrorActual { Title = "", Code = 500, Text = "isReturnWithError is true." } } };

            NotifyStatus(correlation, $"Starting {myName} for {vmName}", Hydra.ItemTypes.VirtualMachine, $"Locking item for rollout", 3, Correlations.Types.Rollout, Hydra.ItemActions.RolloutStart);


            Hydra.Variables variables = new();


            //lock item
            if (debugMode) NotifyStatus(correlation, $"Debug: About to lock item {vmName} in RolloutVirtualMachine", Hydra.ItemTypes.VirtualMachine, vmName);
            // The lock is taken outside the try block, so an exception thrown by the lock call
            // itself is not caught by the handler below.
            await serviceQueues[correlation].AuditLogger.LockItem(Hydra.ItemTypes.VirtualMachine, vmName, Hydra.ItemActions.RolloutStart);
            if (debugMode) NotifyStatus(correlation, $"Debug: Locked item {vmName} in RolloutVirtualMachine", Hydra.ItemTypes.VirtualMachine, vmName);


            Result result = new();

            try
            {
                List<HydraShared.ErrorActual> errors = new();

                if (correlation == null)
                    return new Result { Count = 1, Data = null, ErrorDetails = new List<ErrorActual> { new HydraShared.ErrorActual { Title = "Correlation not included in call", Code = 500, Text = "Ther correlation has not been included with the request." } } };

                var auditLogger = serviceQueues[correlation].AuditLogger;

                HydraShared.Entities.VM desiredVM = new();
                HydraShared.Entities.VM runningVM = new();

                var jobItem = new JobItem { Entity_Id = Guid.Empty, Description = $"New vm rollout on {vmName}", NotifyUser = assignToUser };

                // Every correlation needs a reservation container before the reservation for this
                // VM is read below.
                if (!quotainReservations.ContainsKey(correlation))
                    quotainReservations[correlation] = Global.BlankReservation;

                // The queue item carries the correlation, target deployment type and job link that
                // the service lookup and background processing work from; Id stays null because
                // the VM does not exist yet.
                var newItem = new QueueItem
                {
                    CorrelationId = correlation,
                    TargetDeploymentType = targetDeploymentType,
                    ItemType = Hydra.ItemTypes.VirtualMachine.ToString(),
                    MyTypeName = myName,
                    Id = null,
                    Name = vmName,
                    Job_Id = jobItem.Id,
                    Variables = variables
                };

                var jobDetail = new Job_Detail { Entity_Id = Guid.Empty, Description = $"Rolling out {vmName}" };
                var timerStatus = new Job_Detail { Entity_Id = Guid.Empty, Description = "Starting" };

                // Builds the job hierarchy: the job item owns one detail, and that detail owns one
                // timing entry whose end date is set later.
                newItem.JobItem = jobItem;
                jobItem.Job_Details.Add(jobDetail);
                jobDetail.Job_Detail_Timings.Add(timerStatus);


                // The comparison with true is false when the reservation, its serviceQueue or that
                // value is missing, so a service is only searched for when none is recorded yet.
                if(quotainReservations[correlation].Reservations[vmName]?.serviceQueue?.HasValue != true)
                {
                    // The queue status for this correlation is set to false before the service
                    // search starts.
                    queueStatuses[correlation] = false;

                    var service = await serviceQueues[correlation].InitItems.Pass1_FindServiceForItems(newItem, debugMode);

                    if (service == null)
                    {
                        var errorText = $"Unable to find an available service to perform action on VM. Exiting. CorrelationId: {correlation}";
                        if (isDebug) Console.WriteLine($"ERROR: {errorText}");
                        NotifyStatus(correlation, $"{errorText}", newItem.ItemType, vmName);

                        if (result.ErrorOut != true) result.ErrorOut = true;
                        newItem.ActionStatus = $"👎 Failed to find service";
                        result.Data = newItem;

                        // Background queue processing is scheduled even on this failure path, so
                        // queued work keeps moving.
                        _backgroundQueue.QueueBackgroundWorkItem(ProcessQueueBackgroundMore);
                        return result;
                    }
                    else
                    {
                        // The service is stored on the reservation, so later calls for the same
                        // correlation and VM skip the search.
                        quotainReservations[correlation].Reservations[vmName].serviceQueue = service.Id;
                        quotainReservations[correlation].Reservations[vmName].azureResourceService = service;
                    }
                }

                var reservation = quotainReservations[correlation].Reservations[vmName];

                //if debug, stop
                if (await isReturnWithError(isDebug, myName)) return new Hydra.Result { ErrorOut = true, ErrorDetails = new List<ErrorActual> { new ErrorActual { Title = "", Code = 500, Text = "isReturnWithError is true." } } };




                // Marks the end of the first timing entry once service selection is done; it is
                // set again after a successful provisioning.
                jobDetail.Job_Detail_Timings.First().OutOfScope_EndDate = DateTime.UtcNow;


                // The reservation's location string is split into a subscription ID and resource
                // group name, and both are fetched through the ARM client of the service chosen
                // above.
                var locationData = Common.GetResourceLocation(reservation.Location);
                var subscription = (await reservation.azureResourceService.ArmClient.GetSubscriptions().GetAsync(locationData.SubscriptionID)).Value;
                var resourceGroup = (await subscription.GetResourceGroups().GetAsync(locationData.ResourceGroup)).Value;
                var customLocation = Common.GetResourceDataLocation(newItem.ParentData.Data.CustomLocation);


                
                // The Location initializer replaces the location given to the constructor, so the
                // VM goes to the parent data's region. The image reference and the purchase Plan
                // name the same publisher, product and SKU.
                VirtualMachineData virtualMachineData = new(new AzureLocation("eastus"))
                {
                    Location = newItem.ParentData.Data.Location,
                    HardwareProfile = new Azure.ResourceManager.Compute.Models.VirtualMachineHardwareProfile
                    {
                        VmSize = new VirtualMachineSizeType("Standard_A1_v2")
                    },
                    OSProfile = new()
                    {
                        ComputerName = vmName,
                        LinuxConfiguration = new()
                        {
                            DisablePasswordAuthentication = false,
                            ProvisionVmAgent = true,
                            PatchSettings = new Azure.ResourceManager.Compute.Models.LinuxPatchSettings
                            {
                                PatchMode = Azure.ResourceManager.Compute.Models.LinuxVmGuestPatchMode.AutomaticByPlatform,
                                AssessmentMode = Azure.ResourceManager.Compute.Models.LinuxPatchAssessmentMode.AutomaticByPlatform
                            }
                        }
                    },
                    SecurityProfile = new()
                    {
                        SecurityType = Azure.ResourceManager.Compute.Models.SecurityTypes.TrustedLaunch
                    },
                    StorageProfile = new()
                    {
                        OSDisk = new(Azure.ResourceManager.Compute.Models.DiskCreateOptionType.FromImage)
                        {
                            Name = $"{vmName}-0",
                            Caching = CachingType.ReadWrite,
                            OSType = Azure.ResourceManager.Compute.Models.SupportedOperatingSystemType.Linux,
                            CreateOption = Azure.ResourceManager.Compute.Models.DiskCreateOptionType.FromImage
                        },
                        ImageReference = new()
                        {
                            Offer = "0001-com-ubuntu-server-focal",
                            Publisher = "canonical",
                            Sku = "20_04-lts-gen2",
                            Version = "latest"
                        }
                    },
                    Plan = new ComputePlan
                    {
                        Publisher = "canonical",
                        Name = "20_04-lts-gen2",
                        Product = "0001-com-ubuntu-server-focal"
                    }
                };


                //run policies
                if (debugMode) NotifyStatus(correlation, $"Debug: About to check policies", Hydra.ItemTypes.VirtualMachine, vmName, quiet: quiet, action: $"CheckPolicies Start", actionStatus: "Start");

                // Policies run before the tags are applied and before the create call, so any
                // change they make to virtualMachineData is part of the request.
                await RunPolicies(virtualMachineData, correlation: correlation);

                if (await isReturnWithError(isDebug, myName)) return new Hydra.Result { ErrorOut = true, ErrorDetails = new List<ErrorActual> { new ErrorActual { Title = "", Code = 500, Text = "isReturnWithError is true." } } };

                if (debugMode) NotifyStatus(correlation, $"Debug: Completed checking policies", Hydra.ItemTypes.VirtualMachine, vmName, quiet: quiet, action: $"CheckPolicies Stop", actionStatus: "Stop");

                //Add query tags to resources
                Dictionary<string, string>? queryTags = null;

                // The VM data type is inspected for a property named QueryTags, read either as a
                // JObject or as a string dictionary; with neither, an empty dictionary is used.
                var jqQueryTags = (JObject?)virtualMachineData.GetType().GetProperty("QueryTags", Global.bindingFlagsAny)?.GetValue(virtualMachineData) ?? null;

                if (jqQueryTags is not null)
                    queryTags = jqQueryTags.ToObject<Dictionary<string, string>>() ?? new Dictionary<string, string>();
                else
                {
                    var queryTagPropertyName = virtualMachineData.GetType().GetProperty("QueryTags", Global.bindingFlagsAny)?.Name;
                    if (queryTagPropertyName is not null)
                        queryTags = virtualMachineData.GetType().GetProperty(queryTagPropertyName, Global.bindingFlagsAny)?.GetValue(virtualMachineData) as Dictionary<string, string> ?? null;
                }

                queryTags ??= new Dictionary<string, string>();
                // Dictionary.Add throws when the key already exists, so a QueryTags value that
                // already holds one of these keys sends the rollout to the catch block and makes
                // it fail.
                queryTags.Add("Hydra_Resource_CorrelationId", correlation.ToString());
                queryTags.Add("Hydra_Resource_Name", vmName ?? "Unknown");
                queryTags.Add("Hydra_Resource_UniqueId", newItem.UniqueId.ToString() ?? "Unknown");
                queryTags.Add("Hydra_Resource_DeploymentType", newItem.TargetDeploymentType.ToString() ?? "Unknown");
                queryTags.Add("Hydra_Resource_UserId", assignToUser ?? "Unknown");
                // Tags are written through the indexer, so these values overwrite any existing VM
                // tags with the same keys.
                foreach (var queryTag in queryTags)
                    virtualMachineData.Tags[queryTag.Key] = queryTag.Value;

                var jQueryTags = virtualMachineData.GetType().GetProperty("QueryTags", Global.bindingFlagsAny)?.GetValue(virtualMachineData) as JObject;

                if (jQueryTags is not null)
                {
                    // Attaches the quota resource IDs to the query tags when they are held as a
                    // JObject.
                    jQueryTags["queryIds"] = quotaResourceIds;

                    virtualMachineData.GetType().GetProperty("QueryTags", Global.bindingFlagsAny)?.SetValue(virtualMachineData, jQueryTags);
                }
                else
                {
                    var queryTagPropertyName = virtualMachineData.GetType().GetProperty("QueryTags", Global.bindingFlagsAny)?.Name;
                    var QueryTags = (queryTagPropertyName is null ? null : virtualMachineData.GetType().GetProperty(queryTagPropertyName, Global.bindingFlagsAny)?.GetValue(virtualMachineData) as Dictionary<string, string>) ?? new Dictionary<string, string>();

                    // In the dictionary form the tags live as a JSON string under
                    // "hydraQueryTags"; for example {"a":"b"} with quotaResourceIds "x,y" is
                    // rewritten as {"a":"b","queryIds":"x,y"}, and the whole dictionary is stored
                    // back as a JObject.
                    if (QueryTags.TryGetValue("hydraQueryTags", out var hydraQueryTags))
                    {
                        var resultQueryTags = JObject.Parse(hydraQueryTags);
                        resultQueryTags["queryIds"] = quotaResourceIds;

                        QueryTags["hydraQueryTags"] = resultQueryTags.ToString(Newtonsoft.Json.Formatting.None);

                        virtualMachineData.GetType().GetProperty("QueryTags", Global.bindingFlagsAny)?.SetValue(virtualMachineData, JObject.FromObject(QueryTags));
                    }
                }


                // The OS type comes from the OS disk set above; isWindows and os only change the
                // status message text.
                bool isWindows = virtualMachineData.StorageProfile.OSDisk.OSType == Azure.ResourceManager.Compute.Models.SupportedOperatingSystemType.Windows;
                var os = isWindows ? "Windows" : "Linux";
                string provisioningState = "";

                NotifyStatus(correlation, $"Starting {myName} for {vmName}", Hydra.ItemTypes.VirtualMachine, $"Provisioning {os} virtual machine", 3, Correlations.Types.Rollout, Hydra.ItemActions.ProvisionStart);

                var instance_stopWatch = new System.Diagnostics.Stopwatch();
                var instanceStart = DateTime.UtcNow;
                instance_stopWatch.Start();

                // WaitUntil.Started returns once Azure accepts the request, so completion is found
                // by the polling loop below rather than by this call.
                await resourceGroup.GetVirtualMachines().CreateOrUpdateAsync(WaitUntil.Started, vmName, virtualMachineData);

                string provisioningDetailedState = "";

                // The first pass reports an empty state and does not query Azure until after the
                // one-minute delay.
                while (provisioningState != "Succeeded")
                {
                    if (isDebug) NotifyStatus(correlation, $"Debug: Provisioning virtual machine...{instance_stopWatch.Elapsed.TotalSeconds.ToString()}.  State: {provisioningState}, Detailed State: {provisioningDetailedState}.", Hydra.ItemTypes.VirtualMachine, vmName);
                    else NotifyStatus(correlation, $"{Common.Spinner(instance_stopWatch.Elapsed.TotalSeconds)} Provisioning virtual machine...{instance_stopWatch.Elapsed.TotalSeconds.ToString()}.  State: {provisioningState}, Detailed State: {provisioningDetailedState}.", Hydra.ItemTypes.VirtualMachine, vmName, replaceMessage: true);


                    // Failed and Canceled are final states, so the loop exits instead of waiting
                    // for the timeout; the message goes to the task output before leaving.
                    if (provisioningState == "Failed" || provisioningState == "Canceled")
                    {
                        await Common.TasksOutput.AddToMessages(correlation, vmName, Hydra.ItemTypes.VirtualMachine, $"Failed to create virtual machine.  State: {provisioningState}.  Detailed State: {provisioningDetailedState}");
                        break;
                    }

                    await Task.Delay(60000);

                    // Fetching with the instance view makes Azure include InstanceView.Statuses,
                    // which the detailed state below is read from.
                    VirtualMachineResource virtualMachine = (await resourceGroup.GetVirtualMachines().GetAsync(vmName, InstanceViewType.InstanceView)).Value;

                    provisioningState = virtualMachine.Data.ProvisioningState ?? "";
                    // Only the status with code "ProvisioningState/creating" is shown; when it is
                    // absent the text "status-missing" is used.
                    provisioningDetailedState = virtualMachine.Data.InstanceView?.Statuses.FirstOrDefault(c => c.Code == "ProvisioningState/creating")?.DisplayStatus ?? "status-missing";

                    NotifyStatus(correlation, $"Updated virtual machine properties", Hydra.ItemTypes.VirtualMachine, vmName);

                    // The timeout is 40 × 60 = 2400 seconds and is checked after each poll; with
                    // 60-second delays this allows about forty polls before the loop stops with
                    // the state not yet Succeeded.
                    if (instance_stopWatch.Elapsed.TotalSeconds > 40 * 60)
                    {
                        if (isDebug) NotifyStatus(correlation, $"Debug: Breaking out of provisioning loop. CorrelationId: {correlation}", newItem.Id ?? "");

                        break;
                    }
                }


                instance_stopWatch.Stop();

                // The elapsed time is recorded for both successful and unsuccessful provisioning,
                // because this call comes before the success check.
                await auditLogger.setTimeFrame(Hydra.ItemTypes.VirtualMachine, instance_stopWatch.ElapsedMilliseconds, instanceStart, correlation, vmName);

                // A failed, canceled or timed-out provisioning returns an error carrying the last
                // state and detailed state seen.
                if (provisioningState != "Succeeded")
                    return new Hydra.Result { ErrorOut = true, Count = 1, Data = vmName, ErrorDetails = new List<HydraShared.ErrorActual> { new HydraShared.ErrorActual { Title = "Error creating virtual machine in Azure", Code = 500, Text = $"State: {provisioningState}.  Detailed State: {provisioningDetailedState}" } } };

                errors.Add(new HydraShared.ErrorActual { Title = "", Code = 200, Text = $"VM properties updated. State: {provisioningState}.  Returning." });

                // Sets the first timing entry's end date again, now to the time provisioning
                // finished.
                jobDetail.Job_Detail_Timings.First().OutOfScope_EndDate = DateTime.UtcNow;

                newItem.ActionStatus = $"👍 Created virtual machine";
                result.Data = newItem;

                // Schedules background queue processing before returning the successful result, as
                // the service-lookup failure path also does.
                _backgroundQueue.QueueBackgroundWorkItem(ProcessQueueBackgroundMore);

                return result;
            }
            catch (Exception ex)
            {
                // Exceptions from any step inside the try block, including ARM lookups, the create
                // call, polling and tag handling, are logged against the VM and reported. They are
                // returned as a 500 error result instead of being rethrown.
                await serviceQueues[correlation].AuditLogger.AddMessageException(Hydra.ItemTypes.VirtualMachine, vmName, ex.Message);

                NotifyStatus(correlation, $"Error {myName} for {vmName} machine: {ex.Message}", Hydra.ItemTypes.VirtualMachine, vmName);

                return new Hydra.Result { ErrorOut = true, Count = 1, Data = vmName, ErrorDetails = new List<HydraShared.ErrorActual> { new HydraShared.ErrorActual { Title = "Error creating virtual machine in Azure", Code = 500, Text = ex.Message } } };
            }
        }
    }
}
