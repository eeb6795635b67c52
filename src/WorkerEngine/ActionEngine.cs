/*
 * Runs the worker's queue of stored actions and carries out each one. InitializeAsync must run
 * first: it stores the logger, configuration and mapper, cancels every action left in progress,
 * waiting for cancellation or still open, and then starts a background loop that polls for open
 * actions. StartActionAsync marks an action in progress, sends it to a handler chosen by its type,
 * and always writes a final result, finish time and state back to the repository. Handlers read
 * their parameters from the action's Configuration string and record the outcome in the action's
 * Result and State. The _actionsRunning map, shared by the loop and StartActionAsync, stops one
 * action id from being started twice at the same time.
 */
using AutoMapper;
using HydraShared;
using HydraShared.Entities;
using static HydraShared.Tools;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static HydraShared.AuthenticationEngine;
using Action = HydraShared.Entities.Action;

namespace WorkerEngine;

public static partial class ActionEngine
{
    /// <summary>
    /// Set by InitializeAsync; StartActionAsync and the handlers log through it, so InitializeAsync
    /// must run before any action is started.
    /// </summary>
    private static ILogger _logger;
    private static IConfiguration _config;
    private static Mapper _mapper;
    private static string _connectionString;
    /// <summary>
    /// Holds the polling loop task; the loop ends once _actionSchedulerStop turns true.
    /// </summary>
    private static Task _actionScheduler;

    /// <summary>
    /// Cleans up actions left over from a previous run, then starts the scheduler loop without
    /// awaiting it, so this method returns as soon as the cleanup is saved.
    /// </summary>
    public static async Task InitializeAsync(ILogger logger, Mapper mapper, IConfiguration config)
    {
        _logger = logger;
        _config = config;
        _mapper = mapper;

       // int.MaxValue as the count fetches every action in this state. Their work cannot resume
       // after a restart, so each is closed as canceled.
       var actionsDestroyed = await Repository.ActionsGetAsync(ActionState.Inprogress, int.MaxValue);
        if (actionsDestroyed != null)
        {
            foreach (var action in actionsDestroyed)
            {
                action.State = ActionState.Canceled;
                action.Result += "\n\nCanceled on the restart of the engine";
                action.FinishedUtc = DateTime.UtcNow;
            }
            // The update is written even when the list is empty; only the notification below
            // depends on the count.
            await Repository.ActionsSetOrUpdateAsync(actionsDestroyed);
            if (actionsDestroyed.Count > 0)
            {
                // Sends a notice through Hydra.Teams only when at least one in-progress action was
                // canceled, not for the waiting or open ones.
                await Hydra.Teams.SendTeamsMessage("Engine", "Jobs canceled", new List<string>() 
                    {$"{actionsDestroyed.Count} tasks are stopped due a start of the engine. This rarely happens when Microsoft platform services are maintained/patched or migrated to other hardware."});
            }
        }

       // Actions that were only waiting to be canceled are closed as canceled too, with no
       // notification.
       actionsDestroyed = await Repository.ActionsGetAsync(ActionState.Wait4Canceling, int.MaxValue);
        if (actionsDestroyed != null)
        {
            foreach (var action in actionsDestroyed)
            {
                action.State = ActionState.Canceled;
                action.Result += "\n\nCanceled on the restart of the engine";
                action.FinishedUtc = DateTime.UtcNow;
            }
            await Repository.ActionsSetOrUpdateAsync(actionsDestroyed);
        }



    // Open actions queued before this start are also canceled rather than run, so the new loop
    // only picks up actions created after startup.
    var actionsOpen = await Repository.ActionsGetAsync(ActionState.Open, int.MaxValue);
        if (actionsOpen != null)
        {
            foreach (var action in actionsOpen)
            {
                action.State = ActionState.Canceled;
                action.Result += "\n\nCanceled on the restart of the engine";
                action.FinishedUtc = DateTime.UtcNow;
            }
            await Repository.ActionsSetOrUpdateAsync(actionsOpen);
        }

        // Runs for the life of the engine; each pass reads at most
        // Config.StartNewActionsInBunchesOf open actions and starts them without waiting for them
        // to finish.
        _actionScheduler = Task.Run(async () =>
        {
            while (!_actionSchedulerStop)
            {
                try
                {
                    // An action stays Open until StartActionAsync saves it as in progress. Until
                    // that save lands, a later poll can return the same action again, which the
                    // _actionsRunning check below catches.
                    var actionsToDo = await Repository.ActionsGetAsync(ActionState.Open, Config.StartNewActionsInBunchesOf);
                    if (actionsToDo != null)
                    {
                        foreach (var action in actionsToDo)
                        {
                            // Skips ids already being run; StartActionAsync removes the id when it
                            // finishes.
                            if (!_actionsRunning.ContainsKey(action.Id))
                            {
                                _actionsRunning.TryAdd(action.Id, true);
                                // The returned task is not awaited, so several actions run at
                                // once. The continuation runs only if the task faults, logs the
                                // error and frees the id so a later poll can pick the action up
                                // again.
                                StartActionAsync(action).ContinueWith(task =>
                                {
                                    _logger.LogError(task.Exception, $"Saving the action {action.Id} failed");
                                    _actionsRunning.TryRemove(action.Id, out _);
                                }, TaskContinuationOptions.OnlyOnFaulted);
                            }
                        }
                    }

                    // Clears the map once it holds more than one million ids, which also drops the
                    // ids of actions still running.
                    if (_actionsRunning.Count > 1000000) //clean every so often
                    {
                        _actionsRunning.Clear();
                    }

                    // Waits between polls; for example, a setting of 10 gives 10 × 1000 = 10000
                    // ms.
                    await Task.Delay(Config.ActionsEngineReadJobsEachSeconds * 1000);
                }
                catch (Exception ex)
                {
                    // An error in one pass is logged and the loop carries on after the same delay,
                    // so a single failed read does not stop scheduling.
                    _logger.LogError(ex, "The actionScheduler raised an error. Try to continue.");
                    await Task.Delay(Config.ActionsEngineReadJobsEachSeconds * 1000);
                }
            }


            _logger.LogInformation("The actionScheduler stops running");
        });
    }

    /// <summary>
    /// Runs one action from start to end. The handler chosen by type sets State and Result. This
    /// method only overrides them for unknown types and for exceptions, and always saves the final
    /// record and frees the action id.
    /// </summary>
    public static async Task StartActionAsync(Action action)
    {
        // The in-progress state is saved before Exception and Result are cleared in memory, so the
        // stored record keeps its old text until the final save.
        action.State = ActionState.Inprogress;
        await Repository.ActionSetOrUpdateAsync(action);
        action.Exception = "";
        action.Result = "";
        // Each run gets a new correlation id under the action's parent correlation, which ties
        // this run's log lines together.
        var subCorrelation = new Correlation
            { Id = Guid.NewGuid(), ParentId = action.CorrelationParentId };

        _logger.LogDebug($"Starting new action {action.Type:G} for scene {action.Scene} with id {action.Id} for target {action.TargetId} or resource id {action.ResourceId} for action type", subCorrelation);

        try
        {
            // Each case awaits its handler; any exception a handler throws falls to the catch
            // below.
            switch (action.Type )
            {
                case ActionType.Batch:
                    await StartBatch(action, subCorrelation);
                    break;
                case ActionType.SessionHostDeallocate:
                    await SessionHostDeallocate(action, subCorrelation);
                    break;
                case ActionType.SessionHostHibernate:
                    await SessionHostHibernate(action, subCorrelation);
                    break;
                case ActionType.SessionHostHibernateOnlyLogoffUsers:
                    await SessionHostHibernateOnlyLogoffUsers(action, subCorrelation);
                    break;
                case ActionType.SessionHostStart:
                    await SessionHostStart(action, subCorrelation);
                    break;
                case ActionType.SessionHostRestart:
                    await SessionHostRestart(action, subCorrelation);
                    break;
                case ActionType.SessionHostEnableLogon:
                    await SessionHostEnableLogon(action, subCorrelation);
                    break;
                case ActionType.SessionHostDisableLogon:
                    await SessionHostDisableLogon(action, subCorrelation);
                    break;
                case ActionType.SessionHostLogoffUsers:
                    await SessionHostLogoffUsers(action, subCorrelation);
                    break;
                case ActionType.SessionHostMessageUsers:
                    await SessionHostMessageUsers(action, subCorrelation);
                    break;
                case ActionType.SessionHostResize:
                    await SessionHostResize(action, subCorrelation);
                    break;
                case ActionType.SessionHostRemoveWithVm:
                    await SessionHostRemoveWithVm(action, subCorrelation);
                    break;
                case ActionType.SessionHostRemoveWithoutVm:
                    await SessionHostRemoveWithoutVm(action, subCorrelation);
                    break;
                case ActionType.SessionHostAssignUser:
                    await SessionHostAssignUser(action, subCorrelation);
                    break;
                case ActionType.SessionHostSetNote:
                    await SessionHostSetNote(action, subCorrelation);
                    break;
                case ActionType.SessionHostCreateManagedSnapShot:
                    await SessionHostCreateManagedSnapShot(action, subCorrelation);
                    break;
                case ActionType.SessionHostReplaceRecreate:
                    await SessionHostReplaceRecreate(action, subCorrelation);
                    break;
                case ActionType.SessionHostRestoreManagedSnapShot:
                    await SessionHostRestoreManagedSnapShot(action, subCorrelation);
                    break;
                case ActionType.SessionHostSchedulesSet:
                    await SessionHostSchedulesSet(action, subCorrelation);
                    break;
                case ActionType.SessionHostStartAndStopWithMaintenance:
                    await SessionHostStartAndStopWithMaintenance(action, subCorrelation);
                    break;
                case ActionType.UserSessionMessage:
                    await UserSessionMessage(action, subCorrelation);
                    break;
                case ActionType.UserSessionLogoff:
                    await UserSessionLogoff(action, subCorrelation);
                    break;
                case ActionType.UserDeleteFsLogixProfiles:
                    await UserDeleteFsLogixProfiles(action, subCorrelation);
                    break;
                case ActionType.UserSessionDisconnect:
                    await UserSessionDisconnect(action, subCorrelation);
                    break;
                case ActionType.HostPoolAddSessionHosts:
                    // Regular and temporary additions share one handler; the bool chooses
                    // temporary hosts.
                    await HostPoolAddSessionHosts(action, false, subCorrelation);
                    break;
                case ActionType.HostPoolAddSessionHostPartial:
                    await HostPoolAddSessionHostsPartial(action, false, subCorrelation);
                    break;
                case ActionType.HostPoolAddTempSessionHosts:
                    await HostPoolAddSessionHosts(action, true, subCorrelation);
                    break;
                case ActionType.HostPoolReplaceSessionHosts:
                    await HostPoolReplaceSessionHosts(action, subCorrelation);
                    break;
                case ActionType.VmResize:
                    await VmResize(action, subCorrelation);
                    break;
                case ActionType.VmOsDiskResize:
                    await VmOsDiskResize(action, subCorrelation);
                    break;
                case ActionType.SceneTestServicePrincipal:
                    await SceneTestServicePrincipal(action, subCorrelation);
                    break;
                case ActionType.SceneStoreConfiguration:
                    await SceneStoreConfiguration(action, subCorrelation);
                    break;
                case ActionType.SceneStoreRoleBasedAccesses:
                    await SceneStoreRoleBasedAccesses(action, subCorrelation);
                    break;
                case ActionType.ProvideLogs:
                    await ProvideLogs(action, subCorrelation);
                    break;
                case ActionType.SecurityUpdate:
                    await SecurityUpdate(action, subCorrelation);
                    break;
                case ActionType.ScriptsAndCollectionsUpdate:
                    await ScriptsAndCollectionsUpdate(action, subCorrelation);
                    break;
                case ActionType.SessionHostScriptOrCollectionStart:
                    await SessionHostScriptOrCollectionStart(action, subCorrelation);
                    break;
                case ActionType.VmCreateImage:
                    await VmCreateImage(action, subCorrelation);
                    break;
                case ActionType.AzResourceAutomationStoreConfiguration:
                    await AzResourceAutomationStoreConfiguration(action, subCorrelation);
                    break;
                case ActionType.AzResourceAutomationDelete:
                    await AzResourceAutomationDeleteConfiguration(action, subCorrelation);
                    break;
                case ActionType.AzResourceAutomationFileShareSetQuota:
                    await AzResourceAutomationFileShareSetQuota(action, subCorrelation);
                    break;
                case ActionType.ImagingVm:
                    await VmCreateImageAsync(action, subCorrelation);
                    break;

                // An action type without a handler is closed as canceled with a "Not implemented
                // or unknown" result instead of failing.
                default:
                    _logger.LogDebug($"Ending action {action.Type:G} for scene {action.Scene} with id {action.Id} for target {action.TargetId} or resource id {action.ResourceId}",
                        subCorrelation);
                    action.State = ActionState.Canceled;
                    action.Result = $"{action.Type:G}: Not implemented or unknown";
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, $"Failed action {action.Type:G} for scene {action.Scene} with id {action.Id} for target {action.TargetId} or resource id {action.ResourceId} for action type",
                subCorrelation);

            // Keeps the stack trace in Exception and appends the message with a UTC time to any
            // result the handler had already written.
            action.Exception = ex.StackTrace;
            action.Result += $"Failed at {DateTime.UtcNow} UTC - Error message: {ex.Message}";
            action.State = ActionState.Error;
        }

        action.FinishedUtc = DateTime.UtcNow;

        // A handler that left Result empty gets a default such as "SessionHostStart: Done".
        action.Result = string.IsNullOrEmpty(action.Result) ? $"{action.Type:G}: Done" : action.Result;
        await Repository.ActionSetOrUpdateAsync(action);
        // Removing the id last lets the scheduler start this action id again only after its final
        // state is saved.
        _actionsRunning.TryRemove(action.Id, out _);

    }


    /// <summary>
    /// Expects Configuration to be a JSON object with galleryDefName and galleryDefVersionName. A
    /// null image from the create call marks the action as Error; any other return marks it Done.
    /// </summary>
    public static async Task VmCreateImage(Action action, Correlation correlation)
    {
        dynamic configJson = JsonConvert.DeserializeObject<dynamic>(action.Configuration);

        string galleryDefName = configJson.galleryDefName.ToString();
        string galleryDefVersionName = configJson.galleryDefVersionName.ToString();

        var newImage = await AzureResources.CreateSessionHostAndCreateGalleryImage(action.ResourceId, action.Scene, galleryDefName, galleryDefVersionName, _logger, correlation);
        action.Result += $"{(newImage != null ? "Successfully done" : "Done with error")}\n";
        action.State = newImage != null ? ActionState.Done : ActionState.Error;
    }



    /// <summary>
    /// Rolls out the number of session hosts given in the stored RolloutCommand to the target host
    /// pool. If no host pool object is found, this method changes nothing.
    /// </summary>
    public static async Task HostPoolAddSessionHosts(Action action, bool asTempHost, Correlation correlation)
    {
        var hostPoolObj = await HostPoolObjGet(action, correlation);
        if (hostPoolObj != null)
        {
            var command = JsonConvert.DeserializeObject<RolloutCommand>(action.Configuration);
            // The creator of the action is recorded as the initiator of the rollout.
            command.RolloutConfiguration.Initiator = action.CreatedFrom;
            var scene = new AuthenticationScene();
            // If the stored password does not decrypt to anything, it is taken as plain text and
            // encrypted before the configuration is written back.
            if (string.IsNullOrEmpty(scene.DecryptString(command.RolloutConfiguration.LocalPwEncrypted, null)))
            {
                command.RolloutConfiguration.LocalPwEncrypted = scene.EncryptString(command.RolloutConfiguration.LocalPwEncrypted, null);
            }
            if (string.IsNullOrEmpty(scene.DecryptString(command.RolloutConfiguration.JoinDomainPwEncrypted, null)))
            {
                command.RolloutConfiguration.JoinDomainPwEncrypted = scene.EncryptString(command.RolloutConfiguration.JoinDomainPwEncrypted, null);
            }
            // The command is saved into the action with the passwords in their encrypted form,
            // together with a fresh Result, before the long-running creation starts.
            action.Configuration = JsonConvert.SerializeObject(command);
            action.Result = $"Rolling out {command.Count} new session hosts\n";
            await Repository.ActionSetOrUpdateAsync(action);
            // The result message of the creation call is appended to Result, and its success flag
            // decides between Done and Error.
            var doAddition = await hostPoolObj.SessionHostsCreateAsync(command.Count, command.RolloutConfiguration, asTempHost, command.BucketSize, action, correlation);
            action.Result += doAddition.Message;
            action.State = doAddition.Success ? ActionState.Done : ActionState.Error;
            await Repository.ActionSetOrUpdateAsync(action);
        }
    }

    /// <summary>
    /// Adds exactly one session host to a pool, starting from the pool's default rollout
    /// configuration. When the action names no pool, a PoolGroup parameter picks one.
    /// </summary>
    public static async Task HostPoolAddSessionHostsPartial(Action action, bool asTempHost, Correlation correlation)
    {
        string poolGroup = null;
        // An empty TargetId means the pool must be chosen from the PoolGroup value in
        // Configuration. The property name is matched without regard to case.
        if (action.TargetId == Guid.Empty)
        {
            dynamic configJson;
            try
            {
                configJson = (Newtonsoft.Json.Linq.JObject)JsonConvert.DeserializeObject(action.Configuration);
                foreach (JProperty property in configJson.Properties())
                {
                    if (string.Equals("PoolGroup", property.Name, StringComparison.CurrentCultureIgnoreCase))
                    {
                        poolGroup = property.Value.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                // A Configuration that is not a JSON object is reported with the same message as a
                // missing PoolGroup.
                throw new Exception("Parameter PoolGroup is mandatory while no host pool id is in the request");
            }
            if (string.IsNullOrEmpty(poolGroup))
            {
                throw new Exception("Parameter PoolGroup is mandatory while no host pool id is in the request");
            }
            // Picks, across all worker threads, the pool whose AVD.PoolGroup tag matches and which
            // has the fewest session hosts. Because the test is strictly less than, ties go to the
            // first pool found; with counts 3, 1, 1 the first pool with 1 wins.
            var lowestCount = int.MaxValue;
            var poolGroupHostPool = Guid.Empty;
            foreach (var wvd in WorkerEngine.WorkerThreats)
            {
                foreach (var hostpool in wvd.HostPoolsObj)
                {
                    if (hostpool.ConfigurationObj.DeploymentTags.ContainsKey("AVD.PoolGroup") &&
                    hostpool.ConfigurationObj.DeploymentTags.TryGetValue("AVD.PoolGroup", out var poolGroup2) && string.Equals(poolGroup2, poolGroup, StringComparison.CurrentCultureIgnoreCase) &&
                        hostpool.SessionHostsObj.Count < lowestCount)
                    {
                        lowestCount = hostpool.SessionHostsObj.Count;
                        poolGroupHostPool = hostpool.Id;
                    }
                }
            }
            if (poolGroupHostPool == Guid.Empty)
            {
                throw new Exception("No pool with the deployment tag 'AVD.PoolGroup=" + poolGroup + "' was found");
            }
            // The chosen pool becomes the target, so HostPoolObjGet below resolves it like an
            // explicit id.
            action.TargetId = poolGroupHostPool;
        }
        var hostPoolObj = await HostPoolObjGet(action, correlation);
        if (hostPoolObj != null)
        {
            // A pool without a default rollout configuration or image id cannot be used for this
            // partial rollout.
            if (hostPoolObj.ConfigurationObj.RolloutConfiguration == null ||
                string.IsNullOrEmpty(hostPoolObj.ConfigurationObj.RolloutConfiguration.ImageResourceId))
            {
                throw new Exception("The pool " + hostPoolObj.HostPoolV2Obj.Name + " has no default rollout configuration");
            }
            // Serializing and deserializing copies the pool's default configuration, so the
            // overrides below do not change the pool's own settings. Count and bucket size are
            // fixed at 1.
            var command = new RolloutCommand() { BucketSize = 1, Count = 1, RolloutConfiguration = JsonConvert.DeserializeObject<RolloutConfiguration>(JsonConvert.SerializeObject(hostPoolObj.ConfigurationObj.RolloutConfiguration)) };
            dynamic configJson;
            configJson = (Newtonsoft.Json.Linq.JObject)JsonConvert.DeserializeObject(action.Configuration);
            foreach (JProperty property in configJson.Properties())
            {
                // Property names are lowercased, so "VmSize" and "vmsize" both match. Any other
                // properties, PoolGroup among them, are ignored here.
                switch (property.Name.ToLower())
                {
                    case "vmsize":
                        command.RolloutConfiguration.VmSizeDefault = property.Value.ToString();
                        break;
                    case "assigneuser":
                        command.RolloutConfiguration.AssignToUsers = property.Value.ToString().Trim();
                        break;
                    case "disksizeingb":
                        // Int32.Parse throws on a non-numeric disk size, and the action then ends
                        // as Error through StartActionAsync.
                        command.RolloutConfiguration.DiskSizeInGb = Int32.Parse(property.Value.ToString());
                        break;
                }
            }
            // The user match is not case-sensitive. If any host in the pool already belongs to
            // that user, the action fails before anything is created.
            if (!string.IsNullOrEmpty(command.RolloutConfiguration.AssignToUsers))
            {
                var hostWithAssignedUser = hostPoolObj.SessionHostsObj.FirstOrDefault(n => string.Equals(n.AssignedUser, command.RolloutConfiguration.AssignToUsers, StringComparison.CurrentCultureIgnoreCase));
                //a host is already assigned to the user
                if (hostWithAssignedUser != null)
                {
                    throw new Exception("The pool " + hostPoolObj.HostPoolV2Obj.Name + " already has a host assigned to user " + command.RolloutConfiguration.AssignToUsers);
                }
            }
            // From here the steps match HostPoolAddSessionHosts: record the initiator, encrypt
            // plain passwords, save the command, create the host and set the state from the
            // result.
            command.RolloutConfiguration.Initiator = action.CreatedFrom;
            var scene = new AuthenticationScene();
            if (string.IsNullOrEmpty(scene.DecryptString(command.RolloutConfiguration.LocalPwEncrypted, null)))
            {
                command.RolloutConfiguration.LocalPwEncrypted = scene.EncryptString(command.RolloutConfiguration.LocalPwEncrypted, null);
            }
            if (string.IsNullOrEmpty(scene.DecryptString(command.RolloutConfiguration.JoinDomainPwEncrypted, null)))
            {
                command.RolloutConfiguration.JoinDomainPwEncrypted = scene.EncryptString(command.RolloutConfiguration.JoinDomainPwEncrypted, null);
            }
            action.Configuration = JsonConvert.SerializeObject(command);
            action.Result = $"Rolling out {command.Count} new session hosts\n";
            await Repository.ActionSetOrUpdateAsync(action);
            var doAddition = await hostPoolObj.SessionHostsCreateAsync(command.Count, command.RolloutConfiguration, asTempHost, command.BucketSize, action, correlation);
            action.Result += doAddition.Message;
            action.State = doAddition.Success ? ActionState.Done : ActionState.Error;
            await Repository.ActionSetOrUpdateAsync(action);
        }



    }


    /// <summary>
    /// Delegates all work, including setting State and Result, to ReplacerRun.
    /// </summary>
    public static async Task HostPoolReplaceSessionHosts(Action action, Correlation correlation)
    {
        await ReplacerRun(action, correlation);
    }

    /// <summary>
    /// Copies WorkerEngine.log from the App Service LogFiles folder under the "home" variable, or
    /// from the current directory, into Config.LocalExchangePath, overwriting any earlier copy. A
    /// failed copy throws, and StartActionAsync then marks the action as Error.
    /// </summary>
    public static async Task<bool> ProvideLogs(Action action, Correlation correlation)
    {
        var applicationHome = Config.UseAppServiceLogFilePath ? System.IO.Path.Combine(Environment.GetEnvironmentVariable("home"), "LogFiles") : Environment.CurrentDirectory;
        var destination = System.IO.Path.Combine(Config.LocalExchangePath, "WorkerEngine.log");
        System.IO.File.Copy(System.IO.Path.Combine(applicationHome, "WorkerEngine.log"), destination, true);
        action.Result = "Logfile copied";
        action.State = ActionState.Done;
        return true;
    }

    /// <summary>
    /// Renews the crypto key and the SQL password under _semaphoreSecurityUpdate, so only one
    /// security update runs at a time.
    /// </summary>
    public static async  Task<bool> SecurityUpdate(Action action, Correlation correlation)
    {
        await _semaphoreSecurityUpdate.WaitAsync();
        try
        {
            // A null return means success for both calls. The SQL step runs even when the crypto
            // step failed.
            var result = await AuthenticationEngine.EstablishNewCryptoKey();
            var errSql = await Repository.EstablishSqlPassword();
            // If either step failed, each failure message is appended to Result and the action
            // ends as Error.
            if ((result != null) || (errSql != null))
            {
                if (result != null)
                {
                    action.Result += "Crypto-Key change failed: " + result + "; ";
                }
                if (errSql != null)
                {
                    action.Result += "SQL-Key change failed: " + errSql;
                }
                action.State = ActionState.Error;
                return false;
            }
            action.Result = "Security settings updated";
            action.State = ActionState.Done;
            return true;
        }
        finally
        {
            // Released in finally, so an exception from either step does not leave the semaphore
            // held.
            _semaphoreSecurityUpdate.Release();
        }
    }

    /// <summary>
    /// Saves an automation configuration. For template-spec image creation it also computes the
    /// next run time in UTC before saving; other types are saved as they are.
    /// </summary>
    public static async Task<bool> AzResourceAutomationStoreConfiguration(Action action, Correlation correlation)
    {
        var config = JsonConvert.DeserializeObject<AzResourceAutomation>(action.Configuration);
        bool success = false;
        if (config.Type == AzResourceAutomationType.TemplateSpecsImageCreation)
        {
            // calculate Schedule
            DateTime earliest = DateTime.MinValue;
            // The schedule lives as a JSON string inside ConfigurationJson, so it is deserialized
            // separately.
            AzResourceAutomationVmImageCreation schedules = JsonConvert.DeserializeObject<AzResourceAutomationVmImageCreation>(config.ConfigurationJson);

            if (schedules.TemplateSchedule != null && schedules.TemplateSchedule.Enabled)
            {
                // Asks Time.ScheduleNextRunTime for the next run on each enabled weekday, with i
                // from 0 for Monday to 6 for Sunday, and keeps the earliest time that lies in the
                // future.
                for (int i = 0; i < 7; i++)
                {
                    DateTime next = DateTime.MinValue;
                    switch (i)
                    {
                        case 0:
                            if (schedules.TemplateSchedule.Weekdays.Mo)
                            {
                                DayOfWeek day = DayOfWeek.Monday;
                                next = Time.ScheduleNextRunTime(DateTime.UtcNow, schedules.TemplateSchedule.DateStart, schedules.TemplateSchedule.DateEnd,
                                   day, schedules.TemplateSchedule.RepeatMonth, schedules.TemplateSchedule.RepeatWeek, schedules.TemplateSchedule.TimeFrom);
                            }
                            break;
                        case 1:
                            if (schedules.TemplateSchedule.Weekdays.Tu)
                            {
                                DayOfWeek day = DayOfWeek.Tuesday;
                                next = Time.ScheduleNextRunTime(DateTime.UtcNow, schedules.TemplateSchedule.DateStart, schedules.TemplateSchedule.DateEnd,
                                   day, schedules.TemplateSchedule.RepeatMonth, schedules.TemplateSchedule.RepeatWeek, schedules.TemplateSchedule.TimeFrom);
                            }
                            break;
                        case 2:
                            if (schedules.TemplateSchedule.Weekdays.We)
                            {
                                DayOfWeek day = DayOfWeek.Wednesday;
                                next = Time.ScheduleNextRunTime(DateTime.UtcNow, schedules.TemplateSchedule.DateStart, schedules.TemplateSchedule.DateEnd,
                                   day, schedules.TemplateSchedule.RepeatMonth, schedules.TemplateSchedule.RepeatWeek, schedules.TemplateSchedule.TimeFrom);
                            }
                            break;
                        case 3:
                            if (schedules.TemplateSchedule.Weekdays.Th)
                            {
                                DayOfWeek day = DayOfWeek.Thursday;
                                next = Time.ScheduleNextRunTime(DateTime.UtcNow, schedules.TemplateSchedule.DateStart, schedules.TemplateSchedule.DateEnd,
                                    day, schedules.TemplateSchedule.RepeatMonth, schedules.TemplateSchedule.RepeatWeek, schedules.TemplateSchedule.TimeFrom);
                            }
                            break;
                        case 4:
                            if (schedules.TemplateSchedule.Weekdays.Fr)
                            {
                                DayOfWeek day = DayOfWeek.Friday;
                                next = Time.ScheduleNextRunTime(DateTime.UtcNow, schedules.TemplateSchedule.DateStart, schedules.TemplateSchedule.DateEnd,
                                  day, schedules.TemplateSchedule.RepeatMonth, schedules.TemplateSchedule.RepeatWeek, schedules.TemplateSchedule.TimeFrom);
                            }
                            break;
                        case 5:
                            if (schedules.TemplateSchedule.Weekdays.Sa)
                            {
                                DayOfWeek day = DayOfWeek.Saturday;
                                next = Time.ScheduleNextRunTime(DateTime.UtcNow, schedules.TemplateSchedule.DateStart, schedules.TemplateSchedule.DateEnd,
                                  day, schedules.TemplateSchedule.RepeatMonth, schedules.TemplateSchedule.RepeatWeek, schedules.TemplateSchedule.TimeFrom);
                            }
                            break;
                        case 6:
                            if (schedules.TemplateSchedule.Weekdays.Su)
                            {
                                DayOfWeek day = DayOfWeek.Sunday;
                                next = Time.ScheduleNextRunTime(DateTime.UtcNow, schedules.TemplateSchedule.DateStart, schedules.TemplateSchedule.DateEnd,
                                   day, schedules.TemplateSchedule.RepeatMonth, schedules.TemplateSchedule.RepeatWeek, schedules.TemplateSchedule.TimeFrom);
                            }
                            break;
                    }
                    // Days that are disabled stay at MinValue and are skipped, and so are times
                    // not after now. For example, with Monday giving next Monday 06:00 and Friday
                    // giving this Friday 06:00, earliest ends as Friday.
                    if (next > DateTime.MinValue && next > DateTime.UtcNow)
                    {
                        if (next < earliest || earliest == DateTime.MinValue)
                        {
                            earliest = next;
                        }
                    }
                }
            }
            // With the schedule disabled or no future run found, NextRunUtc is stored as
            // DateTime.MinValue.
            config.NextRunUtc = earliest;
            success = await Repository.AzResourceAutomationMultipleSetOrUpdateAsync(config);
        }
        else
        {
            success = await Repository.AzResourceAutomationSetOrUpdateAsync(config);
        }
        // A false result from either save turns the action into Error with a message asking the
        // user to check the configuration.
        if (!success)
        {
            action.Result = "Configuration couldn't saved. Check the configuration and try again";
            action.State = ActionState.Error;
            return false;
        }
        action.Result = "Configuration saved";
        action.State = ActionState.Done;
        return true;
    }

    /// <summary>
    /// Configuration holds only the new quota as a number string. long.Parse throws on anything
    /// else, and the action then ends as Error through StartActionAsync.
    /// </summary>
    public static async Task<bool> AzResourceAutomationFileShareSetQuota(Action action, Correlation correlation)
    {
        var newQuota = long.Parse(action.Configuration);
        // The authentication scene is looked up by the action's Scene id; FirstOrDefault gives
        // null when no scene matches.
        var success = await AzureResources.FileShareQuotaSet(
            fileShareResourceId: action.ResourceId,
            newQuota: newQuota,
            AuthenticationEngine.AuthenticationScenes.FirstOrDefault(n => n.Id == action.Scene),
            logger: _logger,
            correlation: null);
        if (!success)
        {
            action.Result = "Quota could not be set";
            action.State = ActionState.Error;
            return false;
        }
        action.Result = "New Quota set successfully";
        action.State = ActionState.Done;
        return true;
    }
    /// <summary>
    /// Deletes the stored automation by the Id and Type read from the JSON in Configuration. The
    /// result texts match those of the save handler.
    /// </summary>
    public static async Task<bool> AzResourceAutomationDeleteConfiguration(Action action, Correlation correlation)
    {
        var config = JsonConvert.DeserializeObject<AzResourceAutomation>(action.Configuration);
        var success = await Repository.AzResourceAutomationDeleteAsync(config.Id, config.Type);
        if (!success)
        {
            action.Result = "Configuration couldn't saved. Check the configuration and try again";
            action.State = ActionState.Error;
            return false;
        }
        action.Result = "Configuration saved";
        action.State = ActionState.Done;
        return true;
    }
}
