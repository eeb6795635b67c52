/*
 * Action handlers for one partial of the static ActionEngine: saving role assignments and scene
 * (tenant) settings, testing service principal credentials, fanning a batch out into child
 * actions, and power or size operations on session hosts. Each handler receives the queued Action,
 * writes resource details onto it and persists it through Repository, then records the outcome in
 * action.Result and action.State. The per-resource handlers first call one of the *ObjGet helpers,
 * which pair a stored entity with the live object held in WorkerEngine.WorkerThreats. When a
 * helper returns null, it has already set the error result, so the caller just stops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Hydra;
using HydraShared;
using HydraShared.Entities;
using Action = HydraShared.Entities.Action;
using SessionHostObj = WorkerEngine.Wvd.SessionHostObj;
using HostPoolObj = WorkerEngine.Wvd.HostPoolObj;
using UserSessionSessionObj = WorkerEngine.Wvd.UserSessionSessionObj;

namespace WorkerEngine
{
    public static partial class ActionEngine
    {
        /// <summary>
        /// Returns true only when every entry parsed and the repository accepted the whole list;
        /// all entries are built first and saved in one RoleBasedAccessSetAllAsync call, so one bad
        /// entry means none are saved.
        /// </summary>
        public static async Task<bool> SceneStoreRoleBasedAccesses(Action action, Correlation correlation)
        {
            var rbacViews = Newtonsoft.Json.JsonConvert.DeserializeObject<List<RoleBasedAccessView>>(action.Configuration);
            var rbacs = new List<RoleBasedAccess>();
            // The action is tagged as a global resource and stored before parsing, so the stored
            // record shows what is being worked on even if a later step fails.
            action.ResourceName = "Role-based access";
            action.ResourceType = ResourceType.Global;
            await Repository.ActionSetOrUpdateAsync(action);
            var parseError = false;
            // A parse error does not stop the loop; it only sets the flag, so the remaining
            // entries are still converted before the single pass/fail decision below.
            foreach (var rbac in rbacViews)
            {
                // Notes longer than 250 characters are cut to their first 250 (a 300-character
                // note keeps characters 0 to 249); null or empty notes pass through unchanged.
                var newRbac = new RoleBasedAccess
                {
                    Id = rbac.Id,
                    Role = rbac.Role,
                    UpnOrGroupName = rbac.UpnOrGroupName,
                    Note = string.IsNullOrEmpty(rbac.Note) ? rbac.Note : ( rbac.Note.Length > 250 ? rbac.Note.Substring(0, 250) : rbac.Note )
                };
                // A value that parses as a GUID is taken as a group id, and the name is rewritten
                // in Guid.ToString() form, so a braced or upper-case GUID is stored as lower-case
                // hyphenated text.
                if (Guid.TryParse(rbac.UpnOrGroupName, out var guid))
                {
                    newRbac.GroupId = guid;
                    newRbac.UpnOrGroupName = guid.ToString();
                }
                else // Not a GUID
                {
                    newRbac.GroupId = Guid.Empty;
                    // Anything that is not a GUID must contain "@" to count as a UPN; the check
                    // runs on the untrimmed text, and only the accepted value is trimmed.
                    if (string.IsNullOrEmpty(rbac.UpnOrGroupName) || !rbac.UpnOrGroupName.Contains("@"))
                        parseError = true;
                    else
                        newRbac.UpnOrGroupName = rbac.UpnOrGroupName.Trim();
                }

                // SceneHpIdf holds a scene id and a host pool id separated by ";"; with no ";" the
                // entry stays unscoped and SceneId and HostPoolId keep their defaults. For "s;h"
                // both halves must be GUIDs, otherwise the whole save fails.
                if (rbac.SceneHpIdf.Split(";").Length > 1)
                {
                    if (Guid.TryParse(rbac.SceneHpIdf.Split(";")[0], out var sceneId) && Guid.TryParse(rbac.SceneHpIdf.Split(";")[1], out var hpId))
                    {
                        newRbac.SceneId = sceneId;
                        newRbac.HostPoolId = hpId;
                        // action.Scene is overwritten on each scoped entry, so after the loop it
                        // holds the scene of the last scoped entry.
                        action.Scene = sceneId;
                    }
                    else
                        parseError = true;
                }
                rbacs.Add(newRbac);
            }
            if (parseError || !await Repository.RoleBasedAccessSetAllAsync(rbacs))
            {
                action.Result = "RBAC couldn't saved. Check the configuration and try again";
                action.State = ActionState.Error;
                return false;
            }

            action.Result = "Roles saved";
            action.State = ActionState.Completed;
            return true;
        }

         /// <summary>
         /// Encrypts any plaintext secrets in the submitted scenes, replaces all stored scenes with
         /// them, then reloads scene authentication and tells every running worker to pick up the
         /// change.
         /// </summary>
         public static async Task<bool> SceneStoreConfiguration(Action action, Correlation correlation)
         {
             var scenesNew = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Scene>>(action.Configuration);
             var scenesOld = await Repository.ScenesGetAsync(true);
             var auth = new AuthenticationEngine.AuthenticationScene();
             action.ResourceName = "Role-based access";
             action.ResourceType = ResourceType.Global;
             await Repository.ActionSetOrUpdateAsync(action);
             foreach (var scene in scenesNew)
             {
                 // Matching is by Id against the stored scenes; a scene with no stored match is
                 // new, so each of its secret fields is encrypted unconditionally.
                 var tenant = scenesOld.FirstOrDefault(n => n.Id == scene.Id);
                 // For a known scene, a secret that decrypts to a non-empty string is taken as
                 // already encrypted and kept; one that does not is taken as plaintext and
                 // encrypted. The same rule repeats for the five other secret fields below.
                 if (tenant == null || string.IsNullOrEmpty(auth.DecryptString(scene.AadApplicationSecretEncrypted)))
                     scene.AadApplicationSecretEncrypted = auth.EncryptString(scene.AadApplicationSecretEncrypted);

                 if (tenant == null || string.IsNullOrEmpty(auth.DecryptString(scene.ResApplicationSecretEncrypted)))
                     scene.ResApplicationSecretEncrypted = auth.EncryptString(scene.ResApplicationSecretEncrypted);

                 if (tenant == null || string.IsNullOrEmpty(auth.DecryptString(scene.ResApplication2SecretEncrypted)))
                     scene.ResApplication2SecretEncrypted = auth.EncryptString(scene.ResApplication2SecretEncrypted);

                 if (tenant == null || string.IsNullOrEmpty(auth.DecryptString(scene.ResApplication3SecretEncrypted)))
                     scene.ResApplication3SecretEncrypted = auth.EncryptString(scene.ResApplication3SecretEncrypted);

                 if (tenant == null || string.IsNullOrEmpty(auth.DecryptString(scene.ResApplication4SecretEncrypted)))
                     scene.ResApplication4SecretEncrypted = auth.EncryptString(scene.ResApplication4SecretEncrypted);

                 if (tenant == null || string.IsNullOrEmpty(auth.DecryptString(scene.ResApplication5SecretEncrypted)))
                     scene.ResApplication5SecretEncrypted = auth.EncryptString(scene.ResApplication5SecretEncrypted);
             }

             // The configuration is reserialized from the scenes after encryption, so the stored
             // action holds the encrypted secrets rather than the values as submitted.
             action.Configuration = Newtonsoft.Json.JsonConvert.SerializeObject(scenesNew);
             await Repository.ActionSetOrUpdateAsync(action);
             var setSucceeded = await Repository.ScenesSetAllAsync(scenesNew, true);
             if (setSucceeded)
             {
                 // Authentication scenes are reloaded first, and only then is each worker asked to
                 // update; nothing is reloaded when the database save fails.
                 await AuthenticationEngine.SceneLoadAsync();
                 foreach (var wvd in WorkerEngine.WorkerThreats)
                 {
                     // A worker whose credentials changed is not removed here; it is only flagged
                     // through RemoveOnNextIteration.
                     var credentialChanged = await wvd.UpdateSceneAsync();
                     if (credentialChanged)
                     {
                         _logger.LogWarning($"Scene {wvd.SceneId} credentials changed. Tagging worker threat", null, "SceneStoreConfiguration");
                         wvd.RemoveOnNextIteration = true;
                     }
                 }

                 action.Result = "Tenant configuration saved";
                 action.State = ActionState.Completed;
                 await Repository.LocalSpReminderAddAsync(action.CreatedFrom);
                 return true;
             }

             action.Result = "Could not save the tenants to the database";
             action.State = ActionState.Error;
             return false;
         }

         /// <summary>
         /// Checks a tenant id, application id and secret by requesting a resource manager token
         /// and then listing the subscriptions visible to the principal; only the configuration and
         /// the result text are written back.
         /// </summary>
         public static async Task<bool> SceneTestServicePrincipal(Action action, Correlation correlation)
         {
             action.ResourceName = "Role-based access";
             action.ResourceType = ResourceType.Global;
             await Repository.ActionSetOrUpdateAsync(action);

             var testConnection = Newtonsoft.Json.JsonConvert.DeserializeObject<SceneTestConnection>(action.Configuration);

             // Guid.Parse throws when either id is not a valid GUID; this happens before the try
             // block below, so the exception leaves the method.
             var auth = new AuthenticationEngine.AuthenticationScene
             {
                 DisplayName = "TestConnection",
                 AadApplicationId = Guid.Parse(testConnection.ApplicationId),
                 AadEndpoints = testConnection.Endpoints,
                 AadTenantId = Guid.Parse(testConnection.TenantId),
                 Enabled = true
             };
             var decrypted = auth.DecryptString(testConnection.ApplicationSecret);

             // If you change Microsoft tenant from web portal, then the secret is not encrypted
             auth.TestSecret(string.IsNullOrEmpty(decrypted) ? testConnection.ApplicationSecret : decrypted);

             // An empty string means success; any exception from getting the credential or the
             // token is reduced to its message here instead of propagating.
             var errorMessage = "";
             try
             {
                 var credential = await auth.GetAzResTokenCredentialAsync(correlation);
                 var requestContext = new Azure.Core.TokenRequestContext(new[] { Tools.Az.GetAzureEnvironmentFromName(auth.ResEndpoints).ResourceManagerEndpoint + ".default" });
                 var token = await credential.GetTokenAsync(requestContext, new System.Threading.CancellationToken());
             }
             catch (Exception e)
             {
                 errorMessage = e.Message;
             }

             // The secret is written back encrypted whether or not authentication succeeded, and
             // this happens before the early error return, so the stored configuration is
             // encrypted in both outcomes.
             testConnection.ApplicationSecret = auth.EncryptString(string.IsNullOrEmpty(decrypted) ? testConnection.ApplicationSecret : decrypted);
             action.Configuration = Newtonsoft.Json.JsonConvert.SerializeObject(testConnection);

             if (!string.IsNullOrEmpty(errorMessage))
             {
                 action.Result = "Authentication failed: " + errorMessage;
                 action.State = ActionState.Error;
                 return false;
             }

             var armClient = await auth.GetAzResArmClientAsync(correlation);
             var subscriptions = armClient.GetSubscriptions().GetAllAsync(CancellationToken.None);
             string firstSubName = null;
             var count = 0;
             // Every subscription is enumerated just to count them; only the first one's display
             // name is kept.
             await foreach (var subscription in subscriptions)
             {
                 if (count == 0)
                     firstSubName = subscription.Data.DisplayName;
                 count++;
             }

             // Three subscriptions give "Seeing 3 subscriptions. Name of the first subscription:
             // <name>"; with none, count is 0 and the fallback text is used.
             action.Result = $"Seeing {count} subscriptions. Name of the first subscription: {firstSubName ?? "No subscription found"}";
             action.State = ActionState.Completed;
             return true;
         }

        /// <summary>
        /// Resolves action.TargetId to the live session host object by going from the stored entity
        /// to its scene worker, then host pool, then host; a miss at any level returns null and
        /// leaves the action in Error.
        /// </summary>
        public static async Task<SessionHostObj> SessionHostObjGet(Action action, Correlation correlation)
        {
            var sh = await Repository.SessionHostEntityGetAsync(action.TargetId, correlation);
            if (sh != null)
            {
                action.Scene = sh.Scene;
                action.ResourceId = sh.ResourceId;
                // The resource name is the part of the resource id at index 10 as returned by
                // Tools.Az.GetPartOfId.
                action.ResourceName = Tools.Az.GetPartOfId(sh.ResourceId, 10);
                action.ResourceType = ResourceType.SessionHost;
                await Repository.ActionSetOrUpdateAsync(action);
                // Each step uses ?. so a missing worker, host pool list or host list gives null
                // instead of an exception, and all of these end in the same "not found in scene or
                // host pool" result.
                var result = WorkerEngine.WorkerThreats.FirstOrDefault(n => n.SceneId == action.Scene)?.HostPoolsObj?.FirstOrDefault(m => m.Id == sh.HostPoolId)?.SessionHostsObj?.FirstOrDefault(l => l.Id == sh.Id);
                if (result != null)
                    return result;
                action.Result = "Session host not found in scene or host pool";
                _logger.LogWarning(action.Result, correlation, "SessionHostObjGet");
                action.State = ActionState.Error;
            }
            else
            {
                action.Result = "Session host not found";
                _logger.LogWarning(action.Result, correlation, "SessionHostObjGet");
                action.State = ActionState.Error;
            }

            return null;
        }

        /// <summary>
        /// Unlike the overload below, this one takes the host pool id as a parameter and stores the
        /// action's resource details only when the live host pool is found; on a miss only Scene is
        /// set on the action.
        /// </summary>
        public static async Task<HostPoolObj> HostPoolObjGet(Guid hostPoolId, Action action, Correlation correlation)
        {
            var hp = await Repository.HostPoolEntityGetAsync(hostPoolId);
            if (hp != null)
            {
                action.Scene = hp.Scene;
                var result = WorkerEngine.WorkerThreats.FirstOrDefault(n => n.SceneId == action.Scene)?.HostPoolsObj?.FirstOrDefault(m => m.Id == hp.Id);
                if (result != null)
                {
                    action.Scene = hp.Scene;
                    action.ResourceId = hp.ResourceId;
                    // Part 8 of the host pool resource id is used as the name, where session hosts
                    // use part 10.
                    action.ResourceName = Tools.Az.GetPartOfId(hp.ResourceId, 8);
                    action.ResourceType = ResourceType.HostPool;
                    await Repository.ActionSetOrUpdateAsync(action);
                    return result;
                }

                action.Result = "Host pool not found in scenes";
                _logger.LogWarning(action.Result, correlation, "HostPoolObjGet");
                action.State = ActionState.Error;
            }
            else
            {
                action.Result = "Host pool not not found";
                _logger.LogWarning(action.Result, correlation, "HostPoolObjGet");
                action.State = ActionState.Error;
            }

            return null;
        }
        /// <summary>
        /// Looks up the host pool from action.TargetId and, unlike the overload above, persists the
        /// resource details before searching the workers, so they are stored even when the live
        /// host pool is missing.
        /// </summary>
        public static async Task<HostPoolObj> HostPoolObjGet(Action action, Correlation correlation)
        {
            var hp = await Repository.HostPoolEntityGetAsync(action.TargetId);
            if (hp != null)
            {
                action.Scene = hp.Scene;
                action.ResourceId = hp.ResourceId;
                action.ResourceName = Tools.Az.GetPartOfId(hp.ResourceId, 8);
                action.ResourceType = ResourceType.HostPool;
                await Repository.ActionSetOrUpdateAsync(action);
                var result = WorkerEngine.WorkerThreats.FirstOrDefault(n => n.SceneId == action.Scene)?.HostPoolsObj?.FirstOrDefault(m => m.Id == hp.Id);
                if (result != null)
                    return result;

                action.Result = "Host pool not found in scenes";
                _logger.LogWarning(action.Result, correlation, "HostPoolObjGet");
                action.State = ActionState.Error;
            }
            else
            {
                action.Result = "Host pool not not found";
                _logger.LogWarning(action.Result, correlation, "HostPoolObjGet");
                action.State = ActionState.Error;
            }

            return null;
        }

        /// <summary>
        /// Same lookup chain as SessionHostObjGet, but ends in the host pool's user list and names
        /// the resource by the session's UPN.
        /// </summary>
        public static async Task<UserSessionSessionObj> UserSessionObjGet(Action action, Correlation correlation)
        {
            var us = await Repository.UserSessionEntityGetAsync(action.TargetId, correlation);
            if (us != null)
            {
                action.Scene = us.Scene;
                action.ResourceId = us.ResourceId;
                action.ResourceName = us.Upn;
                action.ResourceType = ResourceType.UserSession;
                await Repository.ActionSetOrUpdateAsync(action);
                var result = WorkerEngine.WorkerThreats.FirstOrDefault(n => n.SceneId == action.Scene)?.HostPoolsObj?.FirstOrDefault(m => m.Id == us.HostPoolId)?.UsersObj?.FirstOrDefault(l => l.Id == us.Id);
                if (result != null)
                {
                    return result;
                }

                action.Result = "User session not found in scene or host pool";
                _logger.LogWarning(action.Result, correlation, "UserSessionObjGet");
                action.State = ActionState.Error;
            }
            else
            {
                action.Result = "User session not found";
                _logger.LogWarning(action.Result, correlation, "UserSessionObjGet");
                action.State = ActionState.Error;
            }

            return null;
        }

        /// <summary>
        /// Creates one child action per id in the configuration, saves them, then blocks while
        /// polling their states; the parent's result and state are set only after every child has
        /// left NotStarted and InProgress.
        /// </summary>
        public static async Task StartBatch(Action action, Correlation correlation)
        {
            var newActions = new List<Action>();
            // ActionsBody supplies the ids, the action type and the body that each child receives
            // as its own configuration; when the body is null, the id list is empty and the type
            // is ActionType.None.
            var actionsBody = Newtonsoft.Json.JsonConvert.DeserializeObject<ActionsBody>(action.Configuration);

            if (action.ResourceType == ResourceType.SessionHost)
            {
                action.ResourceName = "Multiple hosts";
                foreach (var shId in actionsBody?.Ids ?? new List<Guid>())
                {
                    var newAction = new Action
                    {
                        CreatedFrom = action.CreatedFrom,
                        Type = actionsBody?.Action ?? ActionType.None,
                        ResourceType = ResourceType.SessionHost,
                        Configuration = actionsBody?.Body,
                        TargetId = shId
                    };
                    newActions.Add(newAction);
                }
                await Repository.ActionsSetOrUpdateAsync(newActions);
            }
            else if (action.ResourceType == ResourceType.UserSession)
            {
                action.ResourceName = "Multiple user sessions";
                foreach (var usId in actionsBody?.Ids ?? new List<Guid>())
                {
                    var newAction = new Action
                    {
                        CreatedFrom = action.CreatedFrom,
                        Type = actionsBody?.Action ?? ActionType.None,
                        ResourceType = ResourceType.UserSession,
                        Configuration = actionsBody?.Body,
                        TargetId = usId
                    };
                    newActions.Add(newAction);
                }
                await Repository.ActionsSetOrUpdateAsync(newActions);
            }
            else
            {
                // Any other resource type ends the batch at once with no child actions created.
                action.State = ActionState.Error;
                action.Result = "Batch is only allowed for session hosts and user sessions right now";
                return;
            }
            // Child ids are read after the children are saved, so the polling below queries those
            // same records.
            var ids = new List<Guid>();
            foreach (var newAction in newActions)
            {
                ids.Add(newAction.Id);
            }
            var ready = false;
            var actionsCompleted = 0;
            var actionsFailed = 0;
            // Polls every 3 seconds with no timeout; the loop ends only when no child is
            // NotStarted or InProgress.
            do
            {
                await Task.Delay(3000);
                var actions = await Repository.ActionsGetAsync(ids);
                ready = actions.Count(n => n.State == ActionState.InProgress || n.State == ActionState.NotStarted) == 0;
                actionsCompleted = actions.Count(n => n.State == ActionState.Completed);
                actionsFailed = actions.Count(n => n.State == ActionState.Error);
            } while (!ready);

            // Five children with one in Error give "5 jobs started. Jobs failed: 1" and put the
            // parent in Error; the parent is Completed only when none failed.
            action.Result = $"{newActions.Count} jobs started. Jobs failed: {actionsFailed}";
            action.State = actionsFailed == 0 ? ActionState.Completed : ActionState.Error;
        }

        /// <summary>
        /// Users on the host are logged off before the stop is requested; a null host means
        /// SessionHostObjGet has already recorded the error.
        /// </summary>
        public static async Task SessionHostDeallocate(Action action, Correlation correlation)
        {
            var shObj = await SessionHostObjGet(action, correlation);
            if (shObj != null)
            {
                await shObj.LogoffUserSessionsAsync(correlation);
                var result = await shObj.StopAsync(correlation);
                action.Result = result.Message;
                action.State = result.Success ? ActionState.Completed : ActionState.Error;
            }
        }
        public static async Task VmResize(Action action, Correlation correlation)
        {
            var shObj = await SessionHostObjGet(action, correlation);
            if (shObj != null)
            {
                // The configuration string is passed unchanged to ResizeAsync as the resize
                // target.
                var result = await shObj.ResizeAsync(action.Configuration, correlation);
                action.Result = result.Message;
                action.State = result.Success ? ActionState.Completed : ActionState.Error;
            }
        }
        public static async Task VmOsDiskResize(Action action, Correlation correlation)
        {
            var shObj = await SessionHostObjGet(action, correlation);
            if (shObj != null)
            {
                // The configuration must be a plain integer disk size; int.Parse throws on
                // anything else, after the host lookup has already stored the action.
                var diskSize = int.Parse(action.Configuration);
                var result = await shObj.ResizeOsDiskAsync(diskSize, correlation);
                action.Result = result.Message;
                action.State = result.Success ? ActionState.Completed : ActionState.Error;
            }
        }
        public static async Task SessionHostHibernate(Action action, Correlation correlation)
        {
            var shObj = await SessionHostObjGet(action, correlation);
            if (shObj != null)
            {
                // Users are logged off only when the host has no assigned user; with an assigned
                // user, hibernation goes ahead without logging anyone off.
                if (string.IsNullOrEmpty(shObj?.SessionHostV2Obj?.Properties?.AssignedUser))
                    await shObj.LogoffUserSessionsAsync(correlation);
                var result = await shObj.HibernateAsync(null, true, false, correlation);
                action.Result = result.Message;
                action.State = result.Success ? ActionState.Completed : ActionState.Error;
            }
        }
        public static async Task SessionHostHibernateOnlyLogoffUsers(Action action, Correlation correlation)
        {
            var shObj = await SessionHostObjGet(action, correlation);
            if (shObj != null)
            {
                if (string.IsNullOrEmpty(shObj?.SessionHostV2Obj?.Properties?.AssignedUser))
                    await shObj.LogoffUserSessionsAsync(correlation);
                // Identical to SessionHostHibernate except that the third argument to
                // HibernateAsync is true here and false there.
                var result = await shObj.HibernateAsync(null, true, true, correlation);
                action.Result = result.Message;
                action.State = result.Success ? ActionState.Completed : ActionState.Error;
            }
        }
        public static async Task SessionHostStart(Action action, Correlation correlation)
        {
            var shObj = await SessionHostObjGet(action, correlation);
            if (shObj != null)
            {
                // The start needs no logoff or configuration; the outcome comes straight from
                // StartAsync's message and success flag.
                var result = await shObj.StartAsync(true, false, correlation);
                action.Result = result.Message;
                action.State = result.Success ? ActionState.Completed : ActionState.Error;
            }
        }
        public static async Task SessionHostRestart(Action action, Correlation correlation)
        {
            var shObj = await SessionHostObjGet(action, correlation);
            if (shObj != null)
            {
                // As with deallocate, sessions are logged off before the restart is requested.
                await shObj.LogoffUserSessionsAsync(correlation);
                var result = await shObj.ReStartAsync(correlation);
                action.Result = result.Message;
                action.State = result.Success ? ActionState.Completed : ActionState.Error;
            }
        }
    }
}
