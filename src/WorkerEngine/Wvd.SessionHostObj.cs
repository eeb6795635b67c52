/*
 * Models one session host with its VM and carries its power, drain-mode, assignment, messaging and
 * schedule operations, plus the operations on a single user session. HostPoolObj.RefreshAsync sets
 * VmResourceId and AdvancedObj and then calls RefreshAsync here. User sessions are not stored per
 * host: they are filtered from the pool's UsersObj by host id. Most operations run through
 * Wvd.RunAsync and, once the Azure call succeeds, update the cached SessionHostV2Obj or the pool's
 * lists, so the in-memory view matches Azure without a new refresh.
 */
using Azure;
using Azure.Core;
using Azure.ResourceManager;
using Azure.ResourceManager.Compute;
using Azure.ResourceManager.Network;
using Hydra;
using HydraShared;
using HydraShared.DB;
using HydraShared.Entities;
using HydraShared.V2;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WorkerEngine
{
    public partial class Wvd
    {
        /// <summary>
        /// A session host with its VM
        /// </summary>
        public partial class SessionHostObj
        {
            public SessionHostObj(HostPoolObj hostPool, Guid id)
            {
                HostPool = hostPool;
                Id = id;
            }

            public HostPoolObj HostPool { get; }
            public Guid Id { get; }
            public SessionHostV2 SessionHostV2Obj { get; set; }
            public SessionHostAdvanced AdvancedObj { get; set; } = new();
            public string VmResourceId { get; set; }

            /// <summary>The image the VM was made from</summary>
            public string ImageVersion { get; set; }

            /// <summary>When the worker read the session host last</summary>
            public DateTime ChangedUtc { get; set; }

            /// <summary>
            /// Null until a refresh has set SessionHostV2Obj.
            /// </summary>
            public string AssignedUser => SessionHostV2Obj?.Properties?.AssignedUser;

            private Wvd Wvd => HostPool.Wvd;
            private string Name => SessionHostV2Obj?.Name;
            /// <summary>
            /// Recomputed on each access from the pool's current UsersObj, so sessions removed by a
            /// logoff drop out at once.
            /// </summary>
            private IEnumerable<UserSessionSessionObj> UserSessions => HostPool.UsersObj.Where(n => n.SessionHostId == Id);

            /// <summary>
            /// A client is fetched from the scene on every call rather than kept in a field.
            /// </summary>
            private async Task<ArmClient> ClientAsync() => await Wvd.Scene.GetAzResArmClientAsync();

            private async Task<VirtualMachineResource> VmAsync()
            {
                return (await ClientAsync()).GetVirtualMachineResource(new ResourceIdentifier(VmResourceId));
            }

            /// <summary>
            /// Takes the session host as Azure reports it; the power state of the VM and its image are read from the VM
            /// </summary>
            internal async Task RefreshAsync(SessionHostV2 sessionHostV2, ArmClient client)
            {
                try
                {
                    // The VM is read for its image id and its power state, so VmResourceId must
                    // already be set.
                    var vm = await client.GetVirtualMachineResource(new ResourceIdentifier(VmResourceId)).GetAsync();
                    ImageVersion = vm.Value.Data.StorageProfile?.ImageReference?.Id;
                    var powerState = await Tools.Az.GetPowerStateArmAsync((vm, null, null), null);
                    // Azure's status is overwritten only for deallocated, deallocating and stopped
                    // VMs. Any other power state, running included, keeps the status Azure
                    // reported.
                    sessionHostV2.Properties.Status = powerState switch
                    {
                        AzureVmPowerState.Deallocated => SessionHostStatus.Deallocated,
                        AzureVmPowerState.Deallocating => SessionHostStatus.Deallocating,
                        AzureVmPowerState.Stopped => SessionHostStatus.PoweredOff,
                        _ => sessionHostV2.Properties.Status
                    };
                }
                catch (Exception)
                {
                    // no readable VM: Azure's status stays
                }
                // This is set whether or not the VM could be read, so the host always holds
                // Azure's latest session host data.
                SessionHostV2Obj = sessionHostV2;
                ChangedUtc = DateTime.UtcNow;
            }

            public async Task SaveToDbAsync()
            {
                await using var db = new HydraDbContext();
                // The row must already exist, as HostPoolObj.RefreshAsync creates it. Only the VM
                // id and the advanced settings are written.
                var entity = await db.SessionHosts.FindAsync(Id);
                entity.VmResourceId = VmResourceId;
                // The settings are stored as JSON, the form HostPoolObj.RefreshAsync reads back.
                entity.Advanced = JsonConvert.SerializeObject(AdvancedObj);
                await db.SaveChangesAsync();
            }

            #region Power

            public Task<Result> StartAsync(bool waitForCompletion, bool skipIfRunning, Correlation correlation, string altVmResourceId = null)
            {
                return Wvd.RunAsync(Name, "Starting the VM", async () =>
                {
                    // altVmResourceId starts a different VM under this host's name and leaves
                    // VmResourceId unchanged.
                    var vm = (await ClientAsync()).GetVirtualMachineResource(new ResourceIdentifier(altVmResourceId ?? VmResourceId));
                    // With skipIfRunning, a running VM counts as success without any start call.
                    if (skipIfRunning && await Tools.Az.GetPowerStateArmAsync((null, vm.Id, await ClientAsync()), correlation) == AzureVmPowerState.Running)
                        return "VM is running already";
                    // Without waitForCompletion only the start of the operation is awaited, so
                    // success means Azure accepted the request, not that the VM is up.
                    await vm.PowerOnAsync(waitForCompletion ? WaitUntil.Completed : WaitUntil.Started);
                    return "VM started";
                });
            }

            /// <summary>
            /// Deallocates the VM
            /// </summary>
            public Task<Result> StopAsync(Correlation correlation)
            {
                return Wvd.RunAsync(Name, "Deallocating the VM", async () =>
                {
                    await (await VmAsync()).DeallocateAsync(WaitUntil.Completed);
                    return "VM deallocated";
                });
            }

            public Task<Result> ReStartAsync(Correlation correlation)
            {
                return Wvd.RunAsync(Name, "Restarting the VM", async () =>
                {
                    await (await VmAsync()).RestartAsync(WaitUntil.Completed);
                    return "VM restarted";
                });
            }

            /// <summary>
            /// Hibernates the VM. The sessions of an assigned user are kept unless onlyLogoffUsers says to log off every user first.
            /// </summary>
            public Task<Result> HibernateAsync(string messageToUsers, bool waitForCompletion, bool onlyLogoffUsers, Correlation correlation)
            {
                return Wvd.RunAsync(Name, "Hibernating the VM", async () =>
                {
                    // Users get the message before any logoff or hibernation, while they are still
                    // signed in.
                    if (!string.IsNullOrEmpty(messageToUsers))
                        await SendMessagesAsync(new UserMessage { MessageTitle = "Hibernation", MessageBody = messageToUsers }, correlation);
                    var loggedOff = "";
                    if (onlyLogoffUsers)
                    {
                        // A failed logoff throws, which stops the operation before the VM is
                        // hibernated.
                        var logoff = await LogoffUserSessionsAsync(correlation);
                        if (!logoff.Success)
                            throw new Exception(logoff.Message);
                        loggedOff = logoff.Message + "; ";
                    }
                    // hibernate: true asks Azure to hibernate the VM rather than plainly
                    // deallocate it. waitForCompletion again decides whether only the start of the
                    // operation is awaited.
                    await (await VmAsync()).DeallocateAsync(waitForCompletion ? WaitUntil.Completed : WaitUntil.Started, hibernate: true);
                    return loggedOff + "VM hibernated";
                });
            }

            #endregion

            #region Session host and users

            public Task<Result> SetDrainModeAsync(bool drainMode, Correlation correlation)
            {
                return Wvd.RunAsync(Name, "Setting the drain mode", async () =>
                {
                    // allowNewSession is the inverse of drain mode, so turning drain mode on sends
                    // false. The cache is updated only after the patch succeeds.
                    await new AvdArmClient(await ClientAsync()).PatchAsync(SessionHostV2Obj.Id, new JObject { ["properties"] = new JObject { ["allowNewSession"] = !drainMode } });
                    SessionHostV2Obj.Properties.AllowNewSession = !drainMode;
                    return drainMode ? "Drain mode on" : "Drain mode off";
                });
            }

            public Task<Result> AssignUser(string user, Correlation correlation)
            {
                return Wvd.RunAsync(Name, "Assigning the user", async () =>
                {
                    // The user is patched exactly as given, and the cache follows only after the
                    // call succeeds.
                    await new AvdArmClient(await ClientAsync()).PatchAsync(SessionHostV2Obj.Id, new JObject { ["properties"] = new JObject { ["assignedUser"] = user } });
                    SessionHostV2Obj.Properties.AssignedUser = user;
                    return $"Assigned to {user}";
                });
            }

            /// <summary>
            /// Logs off the user sessions of the host: usersState 0 = all, 1 = only disconnected sessions
            /// </summary>
            public async Task<Result> LogoffUserSessionsAsync(Correlation correlation, int usersState = 0)
            {
                var results = new List<Result>();
                // The sessions are taken once, before the loop, because each successful logoff
                // removes its session from the pool's UsersObj. Any usersState other than 0
                // selects only disconnected sessions.
                foreach (var userSession in UserSessions.Where(n => usersState == 0 || n.UserSessionV2Obj.Properties.SessionState == "Disconnected").ToList())
                    results.Add(await userSession.LogoffAsync(correlation));
                // Sessions are logged off one after another, and a failure doesn't stop the rest.
                // With 3 sessions and 1 failure, Success is false and the message is "host1: 2
                // user sessions logged off" followed by the failure. With no sessions, All is true
                // and the count is 0.
                return new Result(results.All(n => n.Success), $"{Name}: {results.Count(n => n.Success)} user sessions logged off" + string.Concat(results.Where(n => !n.Success).Select(n => "\n" + n.Message)));
            }

            public async Task<Result> SendMessagesAsync(UserMessage userMessage, Correlation correlation = null)
            {
                var results = new List<Result>();
                foreach (var userSession in UserSessions.ToList())
                    results.Add(await userSession.SendMessageAsync(userMessage, correlation));
                // Sends follow the same pattern: one after another, success only if every send
                // succeeded, failure messages appended on new lines.
                return new Result(results.All(n => n.Success), $"{Name}: message sent to {results.Count(n => n.Success)} user sessions" + string.Concat(results.Where(n => !n.Success).Select(n => "\n" + n.Message)));
            }

            public async Task<Result> SchedulesSet(List<SessionHostAdvanced.SessionHostAdvancedScheduleClass> schedules, Correlation correlation)
            {
                return await Wvd.RunAsync(Name, "Setting the schedules", async () =>
                {
                    // A null list clears the schedules, and the change is saved to the host's row
                    // at once.
                    AdvancedObj.Schedules = schedules ?? new();
                    await SaveToDbAsync();
                    return $"{AdvancedObj.Schedules.Count} schedules set";
                });
            }

            #endregion
        }

        /// <summary>
        /// A user's session on a session host
        /// </summary>
        public class UserSessionSessionObj
        {
            public UserSessionSessionObj(SessionHostObj sessionHost, Guid id)
            {
                SessionHost = sessionHost;
                Id = id;
            }

            public SessionHostObj SessionHost { get; }
            /// <summary>
            /// SessionHostObj.UserSessions uses this to pick the pool's sessions that belong to one
            /// host.
            /// </summary>
            public Guid SessionHostId => SessionHost.Id;
            public Guid Id { get; }
            public UserSessionV2 UserSessionV2Obj { get; set; }

            private Wvd Wvd => SessionHost.HostPool.Wvd;
            /// <summary>
            /// The user principal name serves as the name in RunAsync results, and it is null until
            /// UserSessionV2Obj is set.
            /// </summary>
            private string Name => UserSessionV2Obj?.Properties?.UserPrincipalName;

            private async Task<AvdArmClient> AvdAsync() => new(await Wvd.Scene.GetAzResArmClientAsync());

            public Task<Result> DisconnectAsync(Correlation correlation)
            {
                return Wvd.RunAsync(Name, "Disconnecting", async () =>
                {
                    // Disconnect is a POST action and, unlike logoff, leaves the session in the
                    // pool's list.
                    await (await AvdAsync()).PostAsync(UserSessionV2Obj.Id + "/disconnect", null);
                    return "Session disconnected";
                });
            }

            public Task<Result> LogoffAsync(Correlation correlation)
            {
                return Wvd.RunAsync(Name, "Logging off", async () =>
                {
                    // Logoff deletes the user session resource, then drops the session from the
                    // pool's UsersObj.
                    await (await AvdAsync()).DeleteAsync(UserSessionV2Obj.Id);
                    SessionHost.HostPool.Remove(this);
                    return "Session logged off";
                });
            }

            public Task<Result> SendMessageAsync(UserMessage userMessage, Correlation correlation)
            {
                return Wvd.RunAsync(Name, "Sending the message", async () =>
                {
                    // Only the title and body are sent, under the camel-case property names of the
                    // request body.
                    await (await AvdAsync()).PostAsync(UserSessionV2Obj.Id + "/sendMessage", JObject.FromObject(new { messageTitle = userMessage.MessageTitle, messageBody = userMessage.MessageBody }));
                    return "Message sent";
                });
            }
        }
    }
}
