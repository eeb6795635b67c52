/*
 * Carries out queued actions against session hosts, user sessions and host pools, and refreshes
 * scripts and collections from a remote endpoint. Nearly every handler follows one path: look up
 * the target object from the action, run one or more async operations on it, copy the returned
 * message into action.Result, and set action.State to Completed or Failed from the success flag.
 * When the lookup returns null, the handler returns without touching Result or State. Handlers
 * whose action.Configuration holds JSON deserialize it with Newtonsoft before calling the target.
 * The partial class also declares shared static state for the scheduler and the security updater,
 * which the handlers here do not read.
 */
using Azure.ResourceManager.Compute;
using HydraShared.Entities;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using static WorkerEngine.ActionEngine;

namespace WorkerEngine
{
    public static partial class ActionEngine
    {
        /// <summary>
        /// Runs a full maintenance cycle on one host: drain, start, stop, then restore logons.
        /// action.Configuration is used both as the VM resource ID and as an argument to the start
        /// call.
        /// </summary>
        public static async Task SessionHostStartAndStopWithMaintenance(HydraShared.Entities.Action action, Correlation correlation)
        {
            Wvd.SessionHostObj sessionHostObj = await SessionHostObjGet(action, correlation);
            if (sessionHostObj != null)
            {
                // The resource ID from the configuration is written to all three places that hold
                // it and saved before the drain/start/stop sequence begins.
                sessionHostObj.VmResourceId = action.Configuration;
                sessionHostObj.AdvancedObj.AltVmResourceId = action.Configuration;
                sessionHostObj.SessionHostV2Obj.Properties.ResourceId = action.Configuration;
                await sessionHostObj.SaveToDbAsync();
                // Captured before drain mode is switched on, so the original logon setting can be
                // restored at the end of the cycle.
                var oldAllowSessions = sessionHostObj.SessionHostV2Obj.Properties.AllowNewSession;
                // The steps run in this order even if an earlier one fails, because each result is
                // only kept and checked at the end.
                var rv1 = await sessionHostObj.SetDrainModeAsync(true, correlation);
                var rv2 = await sessionHostObj.StartAsync(true, false, correlation, action.Configuration);
                var rv3 = await sessionHostObj.StopAsync(correlation);
                // Defaults to success so that a host that did not allow new sessions beforehand
                // stays drained without failing the action.
                var rv4 = new Hydra.Result(true, "");
                if (oldAllowSessions)
                {
                    rv4 = await sessionHostObj.SetDrainModeAsync(false, correlation);
                }
                // The action succeeds only if all four results succeed. The message joins the four
                // messages with newlines, so "a", "b", "c" and an empty fourth message give
                // "a\nb\nc\n".
                var rv = new Hydra.Result(rv1.Success && rv2.Success && rv3.Success && rv4.Success, rv1.Message + "\n" + rv2.Message + "\n" + rv3.Message + "\n" + rv4.Message + "");
                action.Result = rv.Message;
                action.State = rv.Success ? ActionState.Completed : ActionState.Failed;
            }
        }

        /// <summary>
        /// Blocks new logons by switching drain mode on. SessionHostEnableLogon below is the same
        /// call with false.
        /// </summary>
        public static async Task SessionHostDisableLogon(HydraShared.Entities.Action action, Correlation correlation)
        {
            Wvd.SessionHostObj sessionHostObj = await SessionHostObjGet(action, correlation);
            if (sessionHostObj != null)
            {
                Hydra.Result rv = await sessionHostObj.SetDrainModeAsync(true, correlation);
                action.Result = rv.Message;
                action.State = rv.Success ? ActionState.Completed : ActionState.Failed;
            }
        }

        public static async Task SessionHostEnableLogon(HydraShared.Entities.Action action, Correlation correlation)
        {
            Wvd.SessionHostObj sessionHostObj = await SessionHostObjGet(action, correlation);
            if (sessionHostObj != null)
            {
                Hydra.Result rv = await sessionHostObj.SetDrainModeAsync(false, correlation);
                action.Result = rv.Message;
                action.State = rv.Success ? ActionState.Completed : ActionState.Failed;
            }
        }

        /// <summary>
        /// Logs off every user session on the host through a single call and reports its outcome.
        /// </summary>
        public static async Task SessionHostLogoffUsers(HydraShared.Entities.Action action, Correlation correlation)
        {
            Wvd.SessionHostObj sessionHostObj = await SessionHostObjGet(action, correlation);
            if (sessionHostObj != null)
            {
                Hydra.Result rv = await sessionHostObj.LogoffUserSessionsAsync(correlation);
                action.Result = rv.Message;
                action.State = rv.Success ? ActionState.Completed : ActionState.Failed;
            }
        }

        /// <summary>
        /// action.Configuration must be JSON for a UserMessage. The message is sent to the host's
        /// sessions in one call.
        /// </summary>
        public static async Task SessionHostMessageUsers(HydraShared.Entities.Action action, Correlation correlation)
        {
            Wvd.SessionHostObj sessionHostObj = await SessionHostObjGet(action, correlation);
            if (sessionHostObj != null)
            {
                HydraShared.V2.UserMessage userMessage = JsonConvert.DeserializeObject<HydraShared.V2.UserMessage>(action.Configuration);
                Hydra.Result rv = await sessionHostObj.SendMessagesAsync(userMessage, correlation);
                action.Result = rv.Message;
                action.State = rv.Success ? ActionState.Completed : ActionState.Failed;
            }
        }

        /// <summary>
        /// Deletes the host together with its VM. SessionHostRemoveWithoutVm makes the same call
        /// with the first argument set to false.
        /// </summary>
        public static async Task SessionHostRemoveWithVm(HydraShared.Entities.Action action, Correlation correlation)
        {
            Wvd.SessionHostObj sessionHostObj = await SessionHostObjGet(action, correlation);
            if (sessionHostObj != null)
            {
                Hydra.Result rv = await sessionHostObj.DeleteAsync(true, false, correlation);
                action.Result = rv.Message;
                action.State = rv.Success ? ActionState.Completed : ActionState.Failed;
            }
        }

        /// <summary>
        /// JSON shape of the resize configuration. Either field may be left out, and each one
        /// present requests its own resize step.
        /// </summary>
        public class SessionHostResizeConfig
        {
            public string? VmSize { get; set; }
            public int? DiskSizeGb { get; set; }
        }
        public static async Task SessionHostResize(HydraShared.Entities.Action action, Correlation correlation)
        {
            SessionHostResizeConfig config = JsonConvert.DeserializeObject<SessionHostResizeConfig>(action.Configuration);
            if (config == null || (string.IsNullOrEmpty(config.VmSize) == true && config.DiskSizeGb.HasValue == false))
            {
                action.Result = $"Nothing todo";
                action.State = ActionState.Completed;
                return;
            }

            Wvd.SessionHostObj sessionHostObj = await SessionHostObjGet(action, correlation);
            if (sessionHostObj != null)
            {
                // Starts as success so that a step that is not requested cannot make the final
                // state Failed.
                Hydra.Result rvVmSize = new Hydra.Result(true, "");
                if (!string.IsNullOrEmpty(config.VmSize))
                {
                    action.Result += $"Resizing VM to " + config.VmSize + "\n";
                    // The action is saved before and after the resize so the stored Result shows
                    // progress while the long-running call is pending.
                    await Repository.ActionSetOrUpdateAsync(action);
                    rvVmSize = await sessionHostObj.ResizeAsync(config.VmSize);
                    if (!rvVmSize.Success)
                    {
                        action.Result += $"Resizing VM failed\n";
                    }
                    action.Result += $"Resizing VM: {rvVmSize.Message}\n";
                    await Repository.ActionSetOrUpdateAsync(action);
                }

                // Uses the same default-success pattern as the VM size step. The two steps are
                // independent, so a failed VM resize still lets the disk resize run.
                Hydra.Result rvDiskSize = new Hydra.Result(true, "");
                if (config.DiskSizeGb.HasValue)
                {
                    // Zero or negative sizes are ignored. For example, {"DiskSizeGb":0} leaves
                    // rvDiskSize successful and ends Completed with an unchanged Result.
                    if (config.DiskSizeGb.Value > 0)
                    {
                        action.Result += $"Resizing OS disk to {config.DiskSizeGb.Value} GByte\n";
                        await Repository.ActionSetOrUpdateAsync(action);
                        rvDiskSize = await sessionHostObj.ResizeOsDiskAsync(config.DiskSizeGb.Value);
                        if (!rvDiskSize.Success)
                        {
                            action.Result += $"Resizing disk failed\n";
                        }
                        action.Result += $"Resizing OS disk: {rvDiskSize.Message}\n";
                        await Repository.ActionSetOrUpdateAsync(action);
                    }
                }

                // Failed if either step failed. Result keeps all appended lines, such as "Resizing
                // VM to X\nResizing VM: ...\nResizing OS disk to 128 GByte\n...".
                action.State = !rvVmSize.Success || !rvDiskSize.Success ? ActionState.Failed : ActionState.Completed;
            }
        }

        public static async Task SessionHostRemoveWithoutVm(HydraShared.Entities.Action action, Correlation correlation)
        {
            Wvd.SessionHostObj sessionHostObj = await SessionHostObjGet(action, correlation);
            if (sessionHostObj != null)
            {
                Hydra.Result rv = await sessionHostObj.DeleteAsync(false, false, correlation);
                action.Result = rv.Message;
                action.State = rv.Success ? ActionState.Completed : ActionState.Failed;
            }
        }

        /// <summary>
        /// The raw action.Configuration string is passed to AssignUser without any parsing here.
        /// </summary>
        public static async Task SessionHostAssignUser(HydraShared.Entities.Action action, Correlation correlation)
        {
            Wvd.SessionHostObj sessionHostObj = await SessionHostObjGet(action, correlation);
            if (sessionHostObj != null)
            {
                Hydra.Result rv = await sessionHostObj.AssignUser(action.Configuration, correlation);
                action.Result = rv.Message;
                action.State = rv.Success ? ActionState.Completed : ActionState.Failed;
            }
        }

        /// <summary>
        /// Stores action.Configuration as the host's note. Any exception from truncation or saving
        /// is caught and reported as Failed.
        /// </summary>
        public static async Task SessionHostSetNote(HydraShared.Entities.Action action, Correlation correlation)
        {
            Wvd.SessionHostObj sessionHostObj = await SessionHostObjGet(action, correlation);
            if (sessionHostObj != null)
            {
                try
                {
                    if (!string.IsNullOrEmpty(action.Configuration))
                    {
                        // Caps the note at 200 characters, so a 250-character text keeps its first
                        // 200. Null or empty text skips the cap and is stored as it is.
                        var length = action.Configuration.Length;
                        if (length > 200)
                        {
                            length = 200;
                        }
                        // action.Configuration itself is overwritten with the truncated text, not
                        // just the stored note.
                        action.Configuration = action.Configuration.Substring(0, length);
                    }
                    sessionHostObj.AdvancedObj.Note = action.Configuration;
                    await sessionHostObj.SaveToDbAsync();
                    action.State = ActionState.Completed;
                }
                catch (Exception ex)
                {
                    action.State = ActionState.Failed;
                    action.Result = ex.Message;
                    action.Exception = ex.Message;
                }
            }
        }

        /// <summary>
        /// action.Configuration must be a JSON array of schedule entries, and the deserialized list
        /// is handed to SchedulesSet as a whole.
        /// </summary>
        public static async Task SessionHostSchedulesSet(HydraShared.Entities.Action action, Correlation correlation)
        {
            Wvd.SessionHostObj sessionHostObj = await SessionHostObjGet(action, correlation);
            if (sessionHostObj != null)
            {
                var values = JsonConvert.DeserializeObject<List<HydraShared.SessionHostAdvanced.SessionHostAdvancedScheduleClass>>(action.Configuration);
                Hydra.Result rv = await sessionHostObj.SchedulesSet(values, correlation);
                action.Result = rv.Message;
                action.State = rv.Success ? ActionState.Completed : ActionState.Failed;
            }
        }

        public static async Task SessionHostCreateManagedSnapShot(HydraShared.Entities.Action action, Correlation correlation)
        {
            Wvd.SessionHostObj sessionHostObj = await SessionHostObjGet(action, correlation);
            if (sessionHostObj != null)
            {
                Hydra.Result rv = await sessionHostObj.CreateOrUpdateManagedSnapShot(correlation);
                action.Result = rv.Message;
                action.State = rv.Success ? ActionState.Completed : ActionState.Failed;
            }
        }

        /// <summary>
        /// action.Configuration must be JSON for a ReplacementConfiguration. A null result from
        /// deserialization fails the action before any change is made.
        /// </summary>
        public static async Task SessionHostReplaceRecreate(HydraShared.Entities.Action action, Correlation correlation)
        {
            Wvd.SessionHostObj sessionHostObj = await SessionHostObjGet(action, correlation);
            if (sessionHostObj != null)
            {
                HydraShared.ReplacementConfiguration? config = JsonConvert.DeserializeObject<HydraShared.ReplacementConfiguration>(action.Configuration);
                if (config == null)
                {
                    action.Result = "No configuration found";
                    action.State = ActionState.Failed;
                    return;
                }

                var rv = new Hydra.Result(false, "");
                // The property is compared with true, so false or null selects Replace. KeepNic is
                // passed only on the recreate path.
                if (config.RecreateInsteadOfReplace == true)
                {
                    rv = await sessionHostObj.RecreateAsync(config.HostConfiguration, false, false, false, null, config.KeepNic, config.DrainModeAfterComplete, correlation);
                }
                else
                {
                    rv = await sessionHostObj.ReplaceAsync(config.HostConfiguration, false, false, false, null, config.DrainModeAfterComplete, correlation);
                }
                action.Result = rv.Message;
                action.State = rv.Success ? ActionState.Completed : ActionState.Failed;
            }
        }

        public static async Task SessionHostRestoreManagedSnapShot(HydraShared.Entities.Action action, Correlation correlation)
        {
            Wvd.SessionHostObj sessionHostObj = await SessionHostObjGet(action, correlation);
            if (sessionHostObj != null)
            {
                Hydra.Result rv = await sessionHostObj.RestoreManagedSnapShotAsync(correlation);
                action.Result = rv.Message;
                action.State = rv.Success ? ActionState.Completed : ActionState.Failed;
            }
        }

        /// <summary>
        /// The raw configuration string names the script or collection to start and is passed
        /// straight through.
        /// </summary>
        public static async Task SessionHostScriptOrCollectionStart(HydraShared.Entities.Action action, Correlation correlation)
        {
            Wvd.SessionHostObj sessionHostObj = await SessionHostObjGet(action, correlation);
            if (sessionHostObj != null)
            {
                Hydra.Result rv = await sessionHostObj.ScriptOrCollectionStart(action.Configuration, false, correlation);
                action.Result = rv.Message;
                action.State = rv.Success ? ActionState.Completed : ActionState.Failed;
            }
        }

        /// <summary>
        /// Resolves the target session through UserSessionObjGet rather than a host lookup. The
        /// logoff and message handlers below follow the same pattern.
        /// </summary>
        public static async Task UserSessionDisconnect(HydraShared.Entities.Action action, Correlation correlation)
        {
            Wvd.UserSessionSessionObj userSession = await UserSessionObjGet(action, correlation);
            if (userSession != null)
            {
                Hydra.Result rv = await userSession.DisconnectAsync(correlation);
                action.Result = rv.Message;
                action.State = rv.Success ? ActionState.Completed : ActionState.Failed;
            }
        }

        public static async Task UserSessionLogoff(HydraShared.Entities.Action action, Correlation correlation)
        {
            Wvd.UserSessionSessionObj userSession = await UserSessionObjGet(action, correlation);
            if (userSession != null)
            {
                Hydra.Result rv = await userSession.LogoffAsync(correlation);
                action.Result = rv.Message;
                action.State = rv.Success ? ActionState.Completed : ActionState.Failed;
            }
        }

        /// <summary>
        /// action.Configuration must be a JSON array of UPN/host-pool pairs. Profiles are removed
        /// with one task per distinct host pool.
        /// </summary>
        public static async Task UserDeleteFsLogixProfiles(HydraShared.Entities.Action action, Correlation correlation)
        {
            List<HydraShared.Entities.UpnHostPool>? upnHostPools = JsonConvert.DeserializeObject<List<HydraShared.Entities.UpnHostPool>>(action.Configuration);

            List<Task<Hydra.Result>> taskList = new List<Task<Hydra.Result>>();
            // Groups entries by HostPoolId, so entries for pools A, A and B give two groups and
            // two removal tasks.
            var grouped = upnHostPools.GroupBy(n => n.HostPoolId).Select(grp => grp.ToList()).ToList();
            foreach (var group in grouped)
            {
                // Each host pool object is fetched in turn with await, but the removal tasks are
                // only started here. Their work can overlap, and all of them are awaited together
                // afterwards.
                taskList.Add((await HostPoolObjGet(group.FirstOrDefault().HostPoolId, action, correlation)).FsLogixProfilesRemoveAsync(group, correlation));
            }

            Task[] tasks = taskList.ToArray();
            // Waits until every removal task has finished, so reading Result in the loops below
            // does not block again.
            Task.WaitAll(tasks);
            string message = "";
            foreach (var item in taskList)
            {
                // Messages are concatenated without a separator, in group order.
                message += item.Result.Message;
            }
            // A single failed pool marks the whole action Failed, and the prefix adds the combined
            // messages. When every pool succeeds, Result is empty.
            var failed = taskList.Count(n => !n.Result.Success);
            if (failed != 0)
            {
                action.Result = "Deleting profiles failed partially or complete: " + message;
            }
            else
            {
                action.Result = "";
            }
            action.State = failed == 0 ? ActionState.Completed : ActionState.Failed;
        }

        public static async Task UserSessionMessage(HydraShared.Entities.Action action, Correlation correlation)
        {
            Wvd.UserSessionSessionObj session = await UserSessionObjGet(action, correlation);
            if (session != null)
            {
                // The configuration is parsed as a UserMessage, the same shape the host-wide
                // message handler uses, but it is sent to this one session only.
                HydraShared.V2.UserMessage userMessage = JsonConvert.DeserializeObject<HydraShared.V2.UserMessage>(action.Configuration);
                Hydra.Result rv = await session.SendMessageAsync(userMessage, correlation);
                action.Result = rv.Message;
                action.State = rv.Success ? ActionState.Completed : ActionState.Failed;
            }
        }

        /// <summary>
        /// Load published scripts and/or collections from the repository into the database (does not automatically remove old ones)
        /// </summary>
        public static async Task ScriptsAndCollectionsUpdate(HydraShared.Entities.Action action, Correlation correlation)
        {
            _logger.LogDebug($"Updating scripts and collections from RalreZa");
            try
            {
                var client = HydraHttpStaticClient.GetClient();

                // Query parameters are appended to the configured URL, which already holds a query
                // string. When no interaction ID is available, "-" is sent as the id.
                var webTask = client.GetStringAsync(HydraShared.Config.UpdateScriptAndCollectionsBackendUrl + "&id=" + (HydraShared.HydraLicense.ProductInteractionHydra?.Id ?? "-") + "&product=hydra");
                string? responseText = await webTask;

                if (responseText == null)
                {
                    _logger.LogWarning($"Unable to update the scripts and collections. The return value was null.");
                    action.Result = "Unable to update the scripts and collections. The return value was null.";
                    action.State = ActionState.Failed;
                    return;
                }

                // The response passes through ReadSignedData before it is parsed. Its Scripts and
                // Collections fields are strings that each hold a further JSON array.
                var jsonResult = JsonConvert.DeserializeAnonymousType(HydraShared.HydraLicense.LicenseCryptoRsaEngine.ReadSignedData(responseText), new
                {
                    Scripts = "",
                    Collections = "",
                });
                _logger.LogInformation($"Scripts and collections received");

                var scripts = JsonConvert.DeserializeObject<List<HydraShared.Entities.Script>>(jsonResult.Scripts);
                var collections = JsonConvert.DeserializeObject<List<HydraShared.Entities.ScriptCollection>>(jsonResult.Collections);
                // Each item is upserted one at a time. A failure partway leaves earlier items
                // stored and sends control to the catch block.
                foreach (var script in scripts)
                {
                    await HydraShared.Entities.Repository.ScriptSetOrUpdateAsync(script);
                }
                foreach (var collection in collections)
                {
                    await HydraShared.Entities.Repository.ScriptCollectionSetOrUpdateAsync(collection);
                }

                // Counts are the sizes of the received lists. Items that were already present and
                // unchanged are counted too, hence "up to".
                action.Result = $"Done. Added or updated up to {scripts.Count} scripts and {collections.Count} script collections";
                _logger.LogInformation($"Done. Added or updated up to {scripts.Count} scripts and {collections.Count} script collections");
                action.State = ActionState.Completed;
            }
            catch (Exception ex)
            {
                // Any failure in the download, signature reading, parsing or saving ends up here
                // and marks the action Failed with the exception message.
                _logger.LogWarning(ex, $"Unable to update the scripts and collections.");
                action.Result = "Unable to update the scripts and collections: " + ex.Message;
                action.State = ActionState.Failed;
            }
        }

        #region "Scheduler and Action processor"

        private static bool _actionSchedulerStop = false;
        /// <summary>
        /// Keyed by Guid. ConcurrentDictionary allows reads and writes from several threads without
        /// outside locking.
        /// </summary>
        private static ConcurrentDictionary<Guid, bool> _actionsRunning = new ConcurrentDictionary<Guid, bool>();

        #endregion Scheduler and Action processor

        #region "SecurityUpdater"

        /// <summary>
        /// The initial and maximum counts of 1 let only one holder enter at a time.
        /// </summary>
        private static readonly SemaphoreSlim _semaphoreSecurityUpdate = new SemaphoreSlim(1, 1);

        #endregion SecurityUpdater
    }
}
