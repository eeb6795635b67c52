/*
 * Runs a background loop that keeps the global configuration current and starts three maintenance
 * passes: posting file share usage to Log Analytics, growing or shrinking file share quotas from
 * stored automations, and queuing VM imaging actions for due image-creation automations.
 * InitializeAsync saves the logger, configuration and mapper in static fields and starts the loop
 * with Task.Run. Each pass is started without being awaited. Each pass has a static running flag,
 * set before the pass's first await, so the loop never starts a second copy while one is still in
 * flight. Quota resizes and imaging are written to the repository as actions for processing
 * elsewhere, and the quota pass waits on each action's outcome.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using AutoMapper;
using HydraShared;
using HydraShared.Entities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace WorkerEngine
{
    public static class MasterJob
    {
        private static ILogger _logger;
        private static IConfiguration _config;
        private static Mapper _mapper;
        private static string _connectionString;
        /// <summary>
        /// Holds the loop task started by InitializeAsync; the loop keeps running after
        /// InitializeAsync has returned.
        /// </summary>
        private static Task _masterJobTask;
        /// <summary>
        /// Read at the top of every loop pass; once it is true, the loop exits after the pass in
        /// progress and logs that it stopped.
        /// </summary>
        private static bool _masterJobSchedulerStop = false;
        /// <summary>
        /// Time of the last global configuration read, compared against
        /// MasterJobEngineReadConfigEachSeconds to decide whether the system state is fetched
        /// again.
        /// </summary>
        private static DateTime _configReadDateTime = DateTime.MinValue;
        /// <summary>
        /// True while MonitoringStoreFileShareUsage is in flight; the loop skips starting it again
        /// until the pass resets the flag.
        /// </summary>
        private static bool _isRunningMonitoringStoreFileShareUsage = false;
        /// <summary>
        /// Start time of the last usage-monitoring pass; a new pass starts only once
        /// MonitoringStoreFileShareUsageIntervalMinutes have passed since then.
        /// </summary>
        private static DateTime _lastRuntimeMonitoringStoreFileShareUsage = DateTime.MinValue;
        /// <summary>
        /// True while AutoadaptFileShares is in flight, so overlapping quota passes are not started
        /// by the loop.
        /// </summary>
        private static bool _isRunningAutoadaptFileShares = false;
        /// <summary>
        /// Start time of the last quota pass, compared against AutoadaptFileSharesIntervalMinutes;
        /// with a 30-minute interval, a pass started at 10:00 is next eligible after 10:30.
        /// </summary>
        private static DateTime _lastRuntimeAutoadaptFileShares = DateTime.MinValue;
        /// <summary>
        /// True while CheckImaging is in flight; unlike the other passes it has no last-run time,
        /// so imaging is checked on every loop pass where it is not already running.
        /// </summary>
        private static bool _isRunningImaging = false;


        /// <summary>
        /// Initialize the master job.
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        public static async Task InitializeAsync(ILogger logger, Mapper mapper, IConfiguration config)
        {
            _logger = logger;
            _config = config;
            _mapper = mapper;

            // The loop runs on a thread-pool task, so InitializeAsync completes as soon as the
            // task is scheduled, not when the loop ends.
            _masterJobTask = Task.Run(async () =>
            {
                while (!_masterJobSchedulerStop)
                {
                    // One try spans the whole pass, so an exception in any region skips the rest
                    // of that pass and goes to the error delay below.
                    try
                    {
                        #region Read general configuration from system state
                        // With MasterJobEngineReadConfigEachSeconds set to 60, the configuration
                        // is fetched only if the last read is more than 60 seconds old.
                        if (_configReadDateTime < DateTime.UtcNow.AddSeconds(-Config.MasterJobEngineReadConfigEachSeconds))
                        {
                            SystemState state = await Repository.SystemStateGetAsync(SystemStateType.GlobalConfig);

                            SystemStateGlobalConfig config = null;

                            // A missing system state, a null deserialization result or a parse
                            // failure all leave the previously loaded Config.GlobalConfig in
                            // place.
                            if (state != null)
                            {
                                try
                                {
                                    config = JsonConvert.DeserializeObject<SystemStateGlobalConfig>(state.Store);
                                    if (config != null)
                                    {
                                        Config.GlobalConfig = config;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogError(ex, "The global configuration couldn't be read");
                                }
                            }
                        }
                        #endregion

                        #region File Share Usage in Log Analytics
                        // Usage monitoring needs a loaded global configuration with the feature
                        // enabled, and no pass already in flight.
                        if (Config.GlobalConfig != null && Config.GlobalConfig.MonitoringStoreFileShareUsage && !_isRunningMonitoringStoreFileShareUsage)
                        {                          
                            if (_lastRuntimeMonitoringStoreFileShareUsage < DateTime.UtcNow.AddMinutes(-Config.GlobalConfig.MonitoringStoreFileShareUsageIntervalMinutes))
                            {
                                // Not awaited: the method sets its running flag and start time
                                // synchronously before its first await, so the next loop pass
                                // already sees them.
                                MonitoringStoreFileShareUsage();
                            }
                        }
                        #endregion
                        
                        #region Check class AutoadaptFileShares Day
                        // The quota pass does not depend on the global configuration; it is timed
                        // only by Config.AutoadaptFileSharesIntervalMinutes.
                        if (!_isRunningAutoadaptFileShares)
                        {
                            if (_lastRuntimeAutoadaptFileShares < DateTime.UtcNow.AddMinutes(-Config.AutoadaptFileSharesIntervalMinutes))
                            {
                                AutoadaptFileShares();
                            }
                        }

                        #region Check for imaging
                        // Started without await like the other passes; its own flag keeps a slow
                        // imaging run from overlapping the next one.
                        if (!_isRunningImaging) { CheckImaging(); }

                        #endregion

                        // The loop sleeps after launching the passes, not after they finish; with
                        // 30 seconds configured it waits 30,000 ms before the next pass.
                        await Task.Delay(Config.MasterJobEngineReadConfigEachSeconds * 1000);
                        #endregion

                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "The masterjob raised an error. Try to continue.");
                        // After an error the loop sleeps using JobsEngineReadJobsEachSeconds
                        // rather than the normal pass interval, then retries the whole pass.
                        await Task.Delay(Config.JobsEngineReadJobsEachSeconds * 1000);
                    }
                }

                _logger.LogInformation("The masterjob stops running");
                return;
            });
        }


        /// <summary>
        /// Loads image-creation automations, keeps those whose NextRunUtc is in the past and not
        /// DateTime.MinValue, and for each one stores its configuration through ActionEngine. It
        /// then queues an ImagingVm action for the VM and template named in its configuration JSON,
        /// unless an ImagingVm action is already running or waiting for that VM in the same scene.
        /// The running flag is reset after the pass, whether it succeeded or failed.
        /// </summary>
        private static async Task CheckImaging()
        {
            _isRunningImaging = true;

            try
            {
                List<AzResourceAutomation> imagingDefinitions = await Repository.AzResourceAutomationsGetAsync(type: AzResourceAutomationType.TemplateSpecsImageCreation);

                if (imagingDefinitions.Any())
                {
                    // Get all due ones (the system is talking here in UTC and only here. If a user changes a value in the configuration, the web layer has to convert that automatically!
                    imagingDefinitions = imagingDefinitions.Where(n => n.NextRunUtc < DateTime.UtcNow && n.NextRunUtc > DateTime.MinValue).ToList();

                    if (imagingDefinitions.Any())
                    {
                        foreach (AzResourceAutomation imagingDefinition in imagingDefinitions)
                        {
                            // Already update here to break a possible recurring execution
                            imagingDefinition.LastRunTimeUtc = DateTime.UtcNow;

                            // The serialized definition already carries the updated
                            // LastRunTimeUtc, so the stored configuration reflects this run.
                            HydraShared.Entities.Action action = new()
                            {
                                CreatedFrom = "System",
                                Configuration = JsonConvert.SerializeObject(imagingDefinition),
                                ResourceType = ResourceType.VM,
                                ResourceId = imagingDefinition.ResourceId,
                                Scene = imagingDefinition.Scene,
                                Type = ActionType.SystemMaintenanceCustomImageCreation
                            };

                            await ActionEngine.AzResourceAutomationStoreConfiguration(action, new());

                            // Get configuration
                            var configuration = JsonConvert.DeserializeObject<AzResourceAutomationVmImageCreation>(imagingDefinition.ConfigurationJson);

                            //Check if there is an existing action historized. If yes, other image automation must be running for this VM. Let's skip that to prevent potential loop and raising so far not raised actions.
                            List<HydraShared.Entities.Action> existingActions = await Repository.ActionsRunningWaitingGetAsync(imagingDefinition.Scene, ActionType.ImagingVm, configuration.VmResourceId);

                            // A null or empty result both mean no conflicting imaging action, so a
                            // new one is queued.
                            if (existingActions == null || existingActions.Count == 0)
                            {
                                // The VM resource ID becomes the action's ResourceId, matching the
                                // lookup above so a later pass finds this action as a conflict.
                                HydraShared.Entities.Action imagingAction = new()
                                {
                                    TargetId = configuration.TemplateId,
                                    CreatedFrom = "System",
                                    Configuration = JsonConvert.SerializeObject(configuration),
                                    ResourceType = ResourceType.VM,
                                    ResourceId = configuration.VmResourceId,
                                    Scene = imagingDefinition.Scene,
                                    Type = ActionType.ImagingVm
                                };

                                await Repository.ActionSetOrUpdateAsync(imagingAction);
                            }
                            else
                            {
                                _logger.LogWarning("Imaging action is already running for " + configuration.VmResourceId, imagingDefinition.Scene);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The try wraps the whole loop, so an exception on one definition stops the
                // definitions after it until the next pass.
                _logger.LogError(ex, "Imaging automation failed");
            }

            _isRunningImaging = false;
        }


        /// <summary>
        /// Autoadapting file shares, if a share is running out of space, extent the quota.
        /// </summary>
        /// <returns></returns>
        private static async Task AutoadaptFileShares()
        {
            // Set before the first await so the loop, which does not await this method, sees the
            // pass as running and its start time immediately.
            _isRunningAutoadaptFileShares = true;
            _lastRuntimeAutoadaptFileShares = DateTime.UtcNow;

            try
            {
                List<AzResourceAutomation> autoadaptShares = await Repository.AzResourceAutomationsGetAsync(type: AzResourceAutomationType.AutoadaptFileShare);

                if (autoadaptShares.Any())
                {
                    // Get all due ones (the system is talking here in UTC and only here. If a user changes a value in the configuration, the web layer has to convert that automatically!
                    autoadaptShares = autoadaptShares.Where(n => n.NextRunUtc < DateTime.UtcNow).ToList();

                    if (autoadaptShares.Any())
                    {
                        // Distinct scene and resource IDs let usage for all due shares be fetched
                        // in one call instead of once per automation.
                        List<Guid> sceneIds = autoadaptShares.Select(n => n.Scene).Distinct().ToList();
                        List<string> resourceIds = autoadaptShares.Select(n => n.ResourceId).Distinct().ToList();

                        _logger.LogDebug($"Checking file storage for {autoadaptShares.Count} shares");
                        ConcurrentBag<AzResStorageAccountShareUsage> storageAccountUsages = await AzureResources.GetStorageAccountShareUsagesAsync(sceneIds, resourceIds, false, false, _logger);

                        // If no usage comes back, no automation is updated or rescheduled, so all
                        // of them stay due for the next pass.
                        if (storageAccountUsages.Any())
                        {
                            _logger.LogDebug($"Getting storage account usage for {storageAccountUsages.Count} shares");

                            foreach (AzResourceAutomation autoadaptShare in autoadaptShares)
                            {
                                try
                                {
                                    // Matches on scene and a case-insensitive resource ID; the
                                    // first match wins if several usage rows share the same pair.
                                    AzResStorageAccountShareUsage shareUsage = storageAccountUsages.FirstOrDefault(n => n.Scene == autoadaptShare.Scene && string.Equals(n.ResourceId, autoadaptShare.ResourceId, StringComparison.CurrentCultureIgnoreCase));

                                    if (shareUsage == null)
                                    {
                                        // A share with no usage data is marked OK with an
                                        // explanatory message, so it does not count as a failure
                                        // in the notification check below.
                                        _logger.LogWarning("Cannot validate storage usage while not data available: " + autoadaptShare.ResourceId, autoadaptShare.Scene);
                                        autoadaptShare.LastRunOk = true;
                                        autoadaptShare.LastRunMessage = $"Ignore test while the share couldn't be found: {autoadaptShare.ResourceId}";
                                    }
                                    else
                                    {
                                        AzResourceAutomationStorageAccountFileShare config = JsonConvert.DeserializeObject<AzResourceAutomationStorageAccountFileShare>(autoadaptShare.ConfigurationJson);

                                        // Adjust legacy configuration
                                        if (config.SpareSpaceInGb < config.AlertIfLessGb) { config.SpareSpaceInGb = config.AlertIfLessGb; }

                                        autoadaptShare.LastRunTimeUtc = DateTime.UtcNow;
                                        autoadaptShare.LastTimeSeenUtc = DateTime.UtcNow;

                                        // For a 500 GB quota with 460 GB used, this gives 40 GB
                                        // free; both values come from the usage row, in whole
                                        // gigabytes.
                                        long freeSpaceGb = shareUsage.QuotaGb - shareUsage.UsageGb;

                                        HydraShared.Entities.Action action = new()
                                        {
                                            CreatedFrom = "Auto-Adapt",
                                            ResourceId = autoadaptShare.ResourceId,
                                            ResourceName = shareUsage.Name + "/" + shareUsage.Share,
                                            ResourceType = ResourceType.StorageAccountFileShare,
                                            Scene = autoadaptShare.Scene,
                                            Type = ActionType.AutoadaptFileShare
                                        };

                                        // With 40 GB free and AlertIfLessGb 50, the share is low;
                                        // the run is marked failed even when auto-adapt is off,
                                        // which only reports the condition.
                                        if (freeSpaceGb <= config.AlertIfLessGb)
                                        {
                                            autoadaptShare.LastRunMessage = $"There is not enough space available ({freeSpaceGb} GByte free is less then {config.AlertIfLessGb} GByte) on share: {autoadaptShare.ResourceId}";
                                            autoadaptShare.LastRunOk = false;

                                            _logger.LogInformation(autoadaptShare.LastRunMessage, autoadaptShare.Scene);

                                            if (config.AutoAdaptFileShare)
                                            {
                                                // Growing targets usage plus spare, capped at
                                                // MaxSpaceInGb: usage 460 with spare 100 gives 560,
                                                // and with a 520 maximum it becomes 520.
                                                Int64 newQuota = shareUsage.UsageGb + config.SpareSpaceInGb;

                                                if (newQuota > config.MaxSpaceInGb)
                                                {
                                                    newQuota = config.MaxSpaceInGb;
                                                }

                                                // A resize is queued only if it actually raises the
                                                // quota; when the cap equals the current quota, for
                                                // example 500, the else branch reports the limit as
                                                // reached.
                                                if (newQuota > shareUsage.QuotaGb)
                                                {
                                                    // The action carries the target quota as a plain
                                                    // decimal string, for example "520".
                                                    action.Configuration = newQuota.ToString();

                                                    // Setting action to be processed by JobEngine
                                                    await Repository.ActionSetOrUpdateAsync(action);

                                                    // Wait for processing by task engine
                                                    HydraShared.Entities.Action executedAction = await Repository.WaitForAction(action);

                                                    // Only a Succeeded state counts; any other state
                                                    // returned by WaitForAction is reported as a failed
                                                    // resize.
                                                    if (executedAction.State == ActionState.Succeeded)
                                                    {
                                                        autoadaptShare.LastRunMessage = $"Resizing share was successful. Usage: {shareUsage.UsageGb} GByte; Last quota: {shareUsage.QuotaGb} GByte; New quota: {newQuota} GByte for: {autoadaptShare.ResourceId}";
                                                        autoadaptShare.LastRunOk = true;

                                                        _logger.LogInformation(autoadaptShare.LastRunMessage, autoadaptShare.Scene);

                                                        // Set after a successful grow as well, so the shrink
                                                        // interval below also counts from the last growth.
                                                        config.LastShrink = DateTime.UtcNow;
                                                    }
                                                    else
                                                    {
                                                        autoadaptShare.LastRunMessage = $"Resizing share failed. Usage: {shareUsage.UsageGb} GByte; Last quota: {shareUsage.QuotaGb} GByte; New quota: {newQuota} GByte for: {autoadaptShare.ResourceId}";
                                                        autoadaptShare.LastRunOk = false;

                                                        _logger.LogWarning(autoadaptShare.LastRunMessage, autoadaptShare.Scene);
                                                    }
                                                }
                                                else
                                                {
                                                    autoadaptShare.LastRunMessage = $"Resizing share failed while quota limit is reached. Usage: {shareUsage.UsageGb} GByte; Last quota: {shareUsage.QuotaGb} GByte; New quota: {newQuota} GByte for: {autoadaptShare.ResourceId}";
                                                    autoadaptShare.LastRunOk = false;

                                                    _logger.LogWarning(autoadaptShare.LastRunMessage, autoadaptShare.Scene);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Shrinking needs both flags and more free space than
                                            // the spare amount; for example, quota 1000, usage 400
                                            // and spare 100 give 600 free, above 100.
                                            if (config.AutoAdaptFileShare && config.AllowShrinking  && freeSpaceGb  > config.SpareSpaceInGb)
                                            {
                                                // Allows at most one resize per 1445 minutes (just
                                                // over a day) since LastShrink; when this check
                                                // fails, the previous run's message and status are
                                                // kept.
                                                if (config.LastShrink < DateTime.UtcNow.AddMinutes(-1445))
                                                {
                                                    // Same formula as growth: usage 400 plus spare 100
                                                    // gives a new quota of 500, capped at MaxSpaceInGb.
                                                    Int64 newQuota = shareUsage.UsageGb + config.SpareSpaceInGb;
                                                    if (newQuota > config.MaxSpaceInGb)
                                                    {
                                                        newQuota = config.MaxSpaceInGb;
                                                    }

                                                    action.Configuration = newQuota.ToString();

                                                    // Setting action to be processed by JobEngine
                                                    await Repository.ActionSetOrUpdateAsync(action);

                                                    // Wait for processing by task engine
                                                    HydraShared.Entities.Action executedAction = await Repository.WaitForAction(action);

                                                    if (executedAction.State == ActionState.Succeeded)
                                                    {
                                                        autoadaptShare.LastRunMessage = $"Resizing share was successful. Usage: {shareUsage.UsageGb} GByte; Last quota: {shareUsage.QuotaGb} GByte; New quota: {newQuota} GByte for: {autoadaptShare.ResourceId}";
                                                        autoadaptShare.LastRunOk = true;

                                                        _logger.LogInformation(autoadaptShare.LastRunMessage, autoadaptShare.Scene);

                                                        config.LastShrink = DateTime.UtcNow;
                                                    }
                                                    else
                                                    {
                                                        autoadaptShare.LastRunMessage = $"Resizing share failed. Usage: {shareUsage.UsageGb} GByte; Last quota: {shareUsage.QuotaGb} GByte; New quota: {newQuota} GByte for: {autoadaptShare.ResourceId}";
                                                        autoadaptShare.LastRunOk = false;

                                                        _logger.LogWarning(autoadaptShare.LastRunMessage, autoadaptShare.Scene);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Also reached when free space is above the alert
                                                // level but auto-adapt or shrinking is disabled, or
                                                // free space does not exceed the spare amount.
                                                autoadaptShare.LastRunMessage = $"Enough space available ({freeSpaceGb} GByte) on share: {autoadaptShare.ResourceId}";
                                                autoadaptShare.LastRunOk = true;

                                                _logger.LogDebug(autoadaptShare.LastRunMessage, autoadaptShare.Scene);
                                            }
                                        }

                                        // Writes the configuration back so that the raised
                                        // SpareSpaceInGb and any new LastShrink are saved with the
                                        // automation.
                                        autoadaptShare.ConfigurationJson = JsonConvert.SerializeObject(config);
                                    }
                                }
                                catch (Exception exc)
                                {
                                    // A failure on one share is logged and the loop continues;
                                    // that share is still rescheduled and saved below.
                                    _logger.LogError(exc, "AutoadaptFileShares failed for  " + autoadaptShare.ResourceId, autoadaptShare.Scene);
                                }

                                // Every matched automation is next due 60 minutes from now,
                                // whatever its outcome, independent of the loop's own interval.
                                autoadaptShare.NextRunUtc = DateTime.UtcNow.AddMinutes(60);

                                await Repository.AzResourceAutomationSetOrUpdateAsync(autoadaptShare);
                            }
                        }
                    }
                }


                // Check for failures; create Log Analytics event
                List<AzResourceAutomation> failedAutoadaptShares = await Repository.AzResourceAutomationsGetAsync(Guid.Empty, AzResourceAutomationType.AutoadaptFileShare, null, false, true);

                if (failedAutoadaptShares.Any())
                {
                    // One or more shares failed with the latest run. Create a system notification to inform UI users
                    SystemNotification sn = new()
                    {
                        Scene = Guid.Empty,
                        SceneDisplayName = "Generic",
                        Severity = SystemNotificationSeverityType.Critical,
                        Message = "One or more file shares are running out of free space, or a quota couldn't be set. Check out Azure Resources -> File Shares",
                        Type = SystemNotificationType.FileShares,
                        ValidToUtc = DateTime.UtcNow.AddMinutes(Config.AutoadaptFileSharesIntervalMinutes * 2)
                    };

                    await Repository.SystemNotificationSetOrUpdateAsync(sn);
                }
                else
                {
                    // Everything is running OK; Delete any system notification
                    SystemNotification sn = new()
                    {
                        Scene = Guid.Empty,
                        SceneDisplayName = "Generic",
                        Severity = SystemNotificationSeverityType.Information,
                        Message = "No file share throw an alert",
                        Type = SystemNotificationType.FileShares,
                        Show = false
                    };

                    await Repository.SystemNotificationSetOrUpdateAsync(sn);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "AutoadaptFileShares failed");
            }

            // Reset only after the notification step, so the next quota pass cannot start while
            // notifications are still being written.
            _isRunningAutoadaptFileShares = false;
        }

        /// <summary>
        /// Read file share usage and store to Log Analytics
        /// </summary>
        /// <returns></returns>
        private static async Task MonitoringStoreFileShareUsage()
        {
            // Set before the first await so the loop sees the pass as running and records its
            // start time immediately.
            _isRunningMonitoringStoreFileShareUsage = true;
            _lastRuntimeMonitoringStoreFileShareUsage = DateTime.UtcNow;

            try
            {
                List<Task> storageAccountUsageScenes = new();

                // A null WorkerThreats list is replaced by an empty one, so the pass then posts
                // nothing and just resets its flag.
                foreach (Wvd workerThreat in WorkerEngine.WorkerThreats ?? new())   //Retrieve file share usage for every scene separately -> because they can exist in different Azure AD tenant with sperated 
                {
                    storageAccountUsageScenes.Add(Task.Run(async () =>
                    {
                        try
                        {
                            // Get scene class to access Azure resources and store usage information in the very same scene (because resource could reside in different tenants)
                            AuthenticationEngine.AuthenticationScene auth = AuthenticationEngine.AuthenticationScenes.FirstOrDefault(n => n.Id == workerThreat.SceneId);

                            if (auth != null)
                            {
                                List<AzResStorageAccountShareUsage> storageAccountUsages = new();

                                List<GeneralResourceClassSimple> storageAccounts = await workerThreat.ResourceGraph.GetStorageAccountInfo();

                                // A null storage account list is treated as empty, so that scene
                                // posts an empty set of records.
                                foreach (GeneralResourceClassSimple sa in storageAccounts ?? new())
                                {
                                    List<StorageAccountFileShare> fileShares = await AzureResources.FileSharesAsync(sa.Id, null, auth, _logger );


                                    foreach (StorageAccountFileShare fs in fileShares)
                                    {
                                        AzResStorageAccountShareUsage storageAccountUsage = new()
                                        {
                                            Name = sa.Name,
                                            ResourceId = fs.Id,
                                            Scene = auth.Id,
                                            SceneName = auth.DisplayName,
                                            Share = fs.Name,
                                            QuotaGb = fs.Properties.ShareQuota,
                                            UsageGb = Convert.ToInt64(fs.Properties.ShareUsageBytes / 1024 / 1024 / 1024),
                                            DateTimeUtc = DateTime.UtcNow
                                        };

                                        storageAccountUsages.Add(storageAccountUsage);
                                    }
                                }

                                _logger.LogTrace($"Sending StorageStatistics for {auth.Id} {auth.DisplayName}");

                                // When no Log Analytics engine is set, the usage is collected but
                                // not sent anywhere.
                                if (LogAnalyticsData.Engine != null)
                                {
                                    // Null properties are left out of the payload; DateTimeUtc is
                                    // named as the record's time field.
                                    LogAnalyticsData.Engine.PostDataAsync("StorageStatistics", JsonConvert.SerializeObject(storageAccountUsages, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore }), "DateTimeUtc");
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            // Errors are caught inside each scene's task, so one failing scene
                            // does not stop the others.
                            _logger.LogError(exc, $"MonitoringStoreFileShareUsage failed for scene {workerThreat.SceneId}");
                        }
                   }));

                    Task.WaitAll(storageAccountUsageScenes.ToArray());
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "MonitoringStoreFileShareUsage failed");
            }

            // Reset even after an error, so a later loop pass can start monitoring again once the
            // interval has passed.
            _isRunningMonitoringStoreFileShareUsage = false;
        }


    }

}
