/*
 * Tests session-host rollout actions against the Engine fixture's Azure resource group. Covered
 * are adding hosts (including temporary ones), picking a pool by group for a partial rollout,
 * suggesting another VM size from regional core quotas, bucketed host replacement with user
 * messaging, recreating or replacing one host, and deleting FSLogix profile folders. RolloutAsync
 * creates a gallery definition with versions 1.1.0 and 1.0.0 and returns a rollout configuration
 * pointing at it. PoolConfiguration wraps that configuration, an optional pool-group tag and a
 * profile share into the host-pool configuration JSON. After pools or sessions change, tests call
 * WorkerEngine.WorkerThreatsUpdateAsync so the worker's host-pool data reflects the change.
 */
using HydraShared;
using HydraShared.Entities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using Action = HydraShared.Entities.Action;

namespace WorkerEngine.Tests
{
    /// <summary>
    /// New session hosts, replacement and recreation from the newest gallery image, FSLogix profiles
    /// </summary>
    [Collection("Engine")]
    public class RolloutTests
    {
        private const string Definition = Engine.ResourceGroup + "/providers/Microsoft.Compute/galleries/rollouts/images/win11";
        private readonly Engine _engine;

        public RolloutTests(Engine engine)
        {
            _engine = engine;
        }

        private static string Vm(string name) => $"{Engine.ResourceGroup}/providers/Microsoft.Compute/virtualMachines/{name}";
        private static string SessionHost(string pool, string name) => $"{Engine.ResourceGroup}/providers/Microsoft.DesktopVirtualization/hostPools/{pool}/sessionHosts/{name}";

        private async Task<RolloutConfiguration> RolloutAsync(string prefix)
        {
            await _engine.PutAsync(Engine.ResourceGroup + "/providers/Microsoft.Compute/galleries/rollouts", new { location = "westeurope", properties = new { } });
            await _engine.PutAsync(Definition, new { location = "westeurope", properties = new { osType = "Windows" } });
            // Version 1.1.0 is created before 1.0.0, so the expected pick of 1.1.0 holds only if
            // the newest version is chosen by number, not by creation order.
            foreach (var version in new[] { "1.1.0", "1.0.0" })
                await _engine.PutAsync($"{Definition}/versions/{version}", new { location = "westeurope", properties = new { } });
            return new RolloutConfiguration { ImageResourceId = Definition, VmSizeDefault = "Standard_D2s_v3", SubNetResourceId = Engine.Subnet, VmNamePrefix = prefix, LocalAdminName = "avdadmin", LocalPwEncrypted = "Pa55w0rd!" };
        }

        private static string PoolConfiguration(RolloutConfiguration rollout, string poolGroup = null, string share = null)
        {
            // Without a pool group, DeploymentTags is an empty dictionary, so the pool carries no
            // AVD.PoolGroup tag to be matched.
            return JsonConvert.SerializeObject(new Wvd.HostPoolConfiguration { RolloutConfiguration = rollout, DeploymentTags = poolGroup == null ? new() : new() { ["AVD.PoolGroup"] = poolGroup }, FsLogixProfileShareResourceId = share });
        }

        [Fact]
        public async Task SessionHostsAreAddedFromTheNewestImage()
        {
            var (pool, _) = await _engine.HostPoolAsync("hp-roll", 0, 0);
            // Count 2 in an empty pool creates roll-0 and roll-1: the VM name prefix plus an index
            // starting at 0.
            var command = new RolloutCommand { Count = 2, RolloutConfiguration = await RolloutAsync("roll") };
            var added = await _engine.RunAsync(ActionType.HostPoolAddSessionHosts, pool, JsonConvert.SerializeObject(command));
            Assert.Equal(ActionState.Done, added.State);
            Assert.Equal("Rolling out 2 new session hosts\nA specific number of new hosts have been created (2)", added.Result);
            var vm = await _engine.GetAsync(Vm("roll-1"));
            // The new VM uses the newest version 1.1.0, the configured admin name, and an
            // AVD.HostPool tag with the pool name.
            Assert.Equal((Definition + "/versions/1.1.0", "avdadmin", "hp-roll"), (vm["properties"]["storageProfile"]["imageReference"]["id"].ToString(), vm["properties"]["osProfile"]["adminUsername"].ToString(), vm["tags"]["AVD.HostPool"].ToString()));
            foreach (var name in new[] { "roll-0", "roll-1" })
                Assert.Equal(Vm(name), (await _engine.GetAsync(SessionHost("hp-roll", name)))?["properties"]["resourceId"].ToString());
            Assert.Equal("Pa55w0rd!", new AuthenticationEngine.AuthenticationScene().DecryptString(JsonConvert.DeserializeObject<RolloutCommand>(added.Configuration).RolloutConfiguration.LocalPwEncrypted));

            // Reuses the command for one temporary host, which takes the next free index, roll-2,
            // and gets AVD.Temporary "1".
            command.Count = 1;
            Assert.Equal(ActionState.Done, (await _engine.RunAsync(ActionType.HostPoolAddTempSessionHosts, pool, JsonConvert.SerializeObject(command))).State);
            Assert.Equal("1", (await _engine.GetAsync(Vm("roll-2")))["tags"]["AVD.Temporary"].ToString());

            // A pool with managementType "Automated" refuses added hosts with Error.
            var (managed, _) = await _engine.HostPoolAsync("hp-managed", 0, 0, new { hostPoolType = "Pooled", loadBalancerType = "BreadthFirst", managementType = "Automated" });
            var refused = await _engine.RunAsync(ActionType.HostPoolAddSessionHosts, managed, JsonConvert.SerializeObject(command));
            Assert.Equal(ActionState.Error, refused.State);
            Assert.Contains("Cannot rollout new hosts in a Microsoft managed host pool", refused.Result);
        }

        [Fact]
        public async Task PartialRolloutChoosesThePoolOfTheGroupWithTheFewestHosts()
        {
            var rollout = await RolloutAsync("blue");
            // Two pools share the group "blue". hp-blue-a has one host and the personal pool
            // hp-blue-b has none, so the partial rollout is expected to target hp-blue-b.
            await _engine.HostPoolAsync("hp-blue-a", 1, 0, null, PoolConfiguration(rollout, "blue"));
            var (personal, _) = await _engine.HostPoolAsync("hp-blue-b", 0, 0, new { hostPoolType = "Personal", loadBalancerType = "Persistent" }, PoolConfiguration(rollout, "blue"));
            // The request's vmSize, assigneuser and disksizeingb override the defaults. The
            // assertions expect a D8s_v3 VM, a 256 GB OS disk and the user assigned to the new
            // session host.
            var configuration = JsonConvert.SerializeObject(new { PoolGroup = "blue", vmSize = "Standard_D8s_v3", assigneuser = "carol@contoso.com", disksizeingb = "256" });
            var added = await _engine.RunAsync(new Action { Type = ActionType.HostPoolAddSessionHostPartial, Configuration = configuration });
            Assert.True(added.State == ActionState.Done, added.Result);
            Assert.Equal(personal, added.TargetId);
            var vm = await _engine.GetAsync(Vm("blue-0"));
            Assert.Equal(("Standard_D8s_v3", 256), (vm["properties"]["hardwareProfile"]["vmSize"].ToString(), (int)vm["properties"]["storageProfile"]["osDisk"]["diskSizeGB"]));
            Assert.Equal("carol@contoso.com", (await _engine.GetAsync(SessionHost("hp-blue-b", "blue-0")))["properties"]["assignedUser"].ToString());

            // Refreshing the worker's pool data makes the new assignment visible, so a second
            // request for the same user on that personal pool is refused.
            await WorkerEngine.WorkerThreatsUpdateAsync();
            Assert.Contains("The pool hp-blue-b already has a host assigned to user carol@contoso.com", (await _engine.RunAsync(ActionType.HostPoolAddSessionHostPartial, personal, configuration)).Result);
            // With no PoolGroup and no target pool, the request cannot choose a pool and fails
            // with the "mandatory" message.
            Assert.Contains("Parameter PoolGroup is mandatory while no host pool id is in the request", (await _engine.RunAsync(new Action { Type = ActionType.HostPoolAddSessionHostPartial, Configuration = "{}" })).Result);
            var red = await _engine.RunAsync(new Action { Type = ActionType.HostPoolAddSessionHostPartial, Configuration = "{\"PoolGroup\":\"red\"}" });
            Assert.Equal(ActionState.Error, red.State);
            Assert.Contains("No pool with the deployment tag 'AVD.PoolGroup=red' was found", red.Result);

            // the request's size and user are not left in the pool's default rollout configuration
            var defaults = WorkerEngine.WorkerThreats.SelectMany(n => n.HostPoolsObj).Single(n => n.Id == personal).ConfigurationObj.RolloutConfiguration;
            await ActionEngine.StartActionAsync(new Action { Type = ActionType.HostPoolAddSessionHostPartial, TargetId = personal, Configuration = configuration.Replace("carol", "erin") });
            Assert.Equal(("Standard_D2s_v3", null), (defaults.VmSizeDefault, defaults.AssignToUsers));
        }

        [Fact]
        public async Task AnotherSizeIsSuggestedOnlyForTheRegionalCoresLeft()
        {
            var compute = Engine.Subscription + "/providers/Microsoft.Compute";
            foreach (var (size, family, limit) in new[] { ("Standard_D2s_v3", "standardDSv3Family", 4), ("Standard_D2s_v5", "standardDSv5Family", 100) })
            {
                // Both sizes have 2 vCPUs. The D2s_v3 family is limited to 4 cores and the D2s_v5
                // family to 100.
                await _engine.PutAsync($"{compute}/skus/{size}", new { resourceType = "virtualMachines", family, capabilities = new[] { new { name = "vCPUs", value = "2" } } });
                await _engine.PutAsync($"{compute}/locations/quotaland/usages/{family}", new { name = new { value = family }, limit, currentValue = 0 });
            }
            var scene = AuthenticationEngine.AuthenticationScenes.Single(n => n.Id == Engine.SceneId);
            Task<(int, string)> QuotaAsync() => AzureResources.QuotaHandling.RequestQuotIdForRolloutAsync(4, Engine.Subscription.Split('/')[2], "quotaland", "Standard_D2s_v3", false, scene, Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance);

            // Four D2s_v3 hosts need 4 × 2 = 8 cores, which exceeds that family's limit of 4. With
            // 8 regional cores, D2s_v5 fits and is suggested. With 6, the 8 cores no longer fit
            // and the suggested size is empty; the first element stays 2 in both cases.
            foreach (var (regional, expected) in new[] { (8, (2, "Standard_D2s_v5")), (6, (2, "")) })
            {
                await _engine.PutAsync($"{compute}/locations/quotaland/usages/cores", new { name = new { value = "cores" }, limit = regional, currentValue = 0 });
                Assert.Equal(expected, await QuotaAsync());
            }
        }

        [Fact]
        public async Task HostsAreReplacedBucketByBucket()
        {
            var rollout = await RolloutAsync("replace");
            var (pool, _) = await _engine.HostPoolAsync("hp-replace", 2, 0, null, PoolConfiguration(rollout));
            // An active session on hp-replace-0 makes it the host whose users get a message and
            // are logged off. The session-free hp-replace-1 is replaced first, as the StartsWith
            // assertion shows.
            await _engine.PutAsync(SessionHost("hp-replace", "hp-replace-0") + "/userSessions/1", new { properties = new { userPrincipalName = "dave@contoso.com", sessionState = "Active" } });
            await WorkerEngine.WorkerThreatsUpdateAsync();
            var replacement = new ReplacementConfiguration
            {
                HostConfiguration = rollout, BucketSize = 1, MaxWaitForAllHostsInMinutes = 10, HostsWithSessionsSendMessage = true, HostsWithSessionsSendMessageText = "Please log off for the new image",
                HostsWithSessionsSendMessageLogoffAfterTimeout = true
            };

            var replaced = await _engine.RunAsync(ActionType.HostPoolReplaceSessionHosts, pool, JsonConvert.SerializeObject(replacement));
            Assert.True(replaced.State == ActionState.Completed, replaced.Result);
            Assert.StartsWith("Starting replacement of 2 session hosts\n hp-replace-1: Starting replacement\n", replaced.Result);
            Assert.Contains("hp-replace-0: Send message to users to logoff\nhp-replace-0: Logging off users\n", replaced.Result);
            Assert.EndsWith("Successfully replaced (Progress: 100.0 %)\nThe process of replacing hosts ends. Non-replaced hosts: 0", replaced.Result);
            Assert.Contains(await _engine.ReceivedAsync("standin/messages"), n => n["messageBody"].ToString() == "Please log off for the new image");
            // Both original VMs are deleted, and the new host uses the newest gallery version.
            Assert.Equal(new JObject[] { null, null }, new[] { await _engine.GetAsync(Vm("hp-replace-0")), await _engine.GetAsync(Vm("hp-replace-1")) });
            Assert.Equal(Definition + "/versions/1.1.0", (await _engine.GetAsync(Vm("replace-1")))["properties"]["storageProfile"]["imageReference"]["id"].ToString());

            // With no time allowed for all hosts, the second run is expected to end Canceled with
            // the timed-out message.
            replacement.MaxWaitForAllHostsInMinutes = 0;
            var timedOut = await _engine.RunAsync(ActionType.HostPoolReplaceSessionHosts, pool, JsonConvert.SerializeObject(replacement));
            Assert.Equal(ActionState.Canceled, timedOut.State);
            Assert.EndsWith("Process was canceled or timed-out", timedOut.Result);

            // a host whose users were messaged is not picked again while they are logged on
            var session = SessionHost("hp-replace", "replace-0") + "/userSessions/1";
            await _engine.PutAsync(session, new { properties = new { userPrincipalName = "erin@contoso.com", sessionState = "Active" } });
            await WorkerEngine.WorkerThreatsUpdateAsync();
            // BucketSize 2 and a 60-minute message timeout, with no forced logoff, so the action
            // keeps waiting while the session stays active.
            replacement = new ReplacementConfiguration { HostConfiguration = rollout, BucketSize = 2, MaxWaitForAllHostsInMinutes = 10, HostsWithSessionsSendMessage = true, HostsWithSessionsSendMessageText = "Second notice", HostsWithSessionsSendMessageTimeoutMinutes = 60 };
            var running = _engine.RunAsync(ActionType.HostPoolReplaceSessionHosts, pool, JsonConvert.SerializeObject(replacement));
            await Engine.WaitForAsync(() => _engine.ReceivedAsync("standin/messages"), n => n.Any(m => m["messageBody"].ToString() == "Second notice"));
            // After ten seconds, the notice must still have been sent only once. Deleting the
            // session then lets the waiting action complete.
            await Task.Delay(10000);
            Assert.Single(await _engine.ReceivedAsync("standin/messages"), n => n["messageBody"].ToString() == "Second notice");
            await _engine.DeleteAsync(session);
            Assert.Equal(ActionState.Completed, (await running).State);
        }

        [Fact]
        public async Task SessionHostIsRecreatedOrReplaced()
        {
            var rollout = await RolloutAsync("recreate");
            var (_, hosts) = await _engine.HostPoolAsync("hp-recreate", 2, 0);
            // The NIC id is captured before recreation. With KeepNic, the same NIC must still
            // exist afterwards.
            var nic = (await _engine.GetAsync(Engine.ResourceGroup + "/providers/Microsoft.Network/networkInterfaces/hp-recreate-0-nic"))["id"].ToString();
            // RecreateInsteadOfReplace rebuilds the VM under its own name. DrainModeAfterComplete
            // = 1 leaves the recreated host with allowNewSession false.
            var configuration = new ReplacementConfiguration { RecreateInsteadOfReplace = true, KeepNic = true, HostConfiguration = rollout, DrainModeAfterComplete = 1 };
            var recreated = await _engine.RunAsync(ActionType.SessionHostReplaceRecreate, hosts[0], JsonConvert.SerializeObject(configuration));
            Assert.Equal((ActionState.Completed, $"hp-recreate-0: Recreated as hp-recreate-0 with image {Definition}/versions/1.1.0"), (recreated.State, recreated.Result));
            Assert.Equal(Definition + "/versions/1.1.0", (await _engine.GetAsync(Vm("hp-recreate-0")))["properties"]["storageProfile"]["imageReference"]["id"].ToString());
            Assert.Equal(nic, (await _engine.GetAsync(nic))["id"].ToString());
            Assert.False((bool)(await _engine.GetAsync(SessionHost("hp-recreate", "hp-recreate-0")))["properties"]["allowNewSession"]);

            // In replace mode, the old VM is deleted and a new host named from the prefix,
            // recreate-0, is added to the pool.
            configuration.RecreateInsteadOfReplace = false;
            var replaced = await _engine.RunAsync(ActionType.SessionHostReplaceRecreate, hosts[1], JsonConvert.SerializeObject(configuration));
            Assert.Equal((ActionState.Completed, "hp-recreate-1: Replaced by recreate-0 with image " + Definition + "/versions/1.1.0"), (replaced.State, replaced.Result));
            Assert.Null(await _engine.GetAsync(Vm("hp-recreate-1")));
            Assert.NotNull(await _engine.GetAsync(SessionHost("hp-recreate", "recreate-0")));

            // A configuration of "null" deserializes to nothing, and the action fails with "No
            // configuration found".
            var noConfiguration = await _engine.RunAsync(ActionType.SessionHostReplaceRecreate, hosts[0], "null");
            Assert.Equal((ActionState.Failed, "No configuration found"), (noConfiguration.State, noConfiguration.Result));
        }

        [Fact]
        public async Task FsLogixProfilesOfTheUsersAreRemoved()
        {
            var account = Engine.ResourceGroup + "/providers/Microsoft.Storage/storageAccounts/fslogix";
            // The account's file endpoint points at the fixture URL, so profile folder calls go to
            // the fixture's file service.
            await _engine.PutAsync(account, new { location = "westeurope", properties = new { primaryEndpoints = new { file = _engine.Url } } });
            var share = (await _engine.PutAsync(account + "/fileServices/default/shares/fsprofiles", new { properties = new { shareQuota = 100 } }))["id"].ToString();
            // Profile folders are named either SID_name or name_SID. The second user's folder has
            // a Logs subfolder, and a third folder belongs to a user who is not in the request.
            foreach (var path in new[] { "S-1-5-21-1_alice/", "S-1-5-21-1_alice/Profile_alice.vhdx", "bob_S-1-5-21-2/", "bob_S-1-5-21-2/Profile_bob.vhdx", "bob_S-1-5-21-2/Logs/", "S-1-5-21-3_carol/" })
                await _engine.FileAsync("PUT", "fsprofiles/" + path);
            // Both pools point at the same profile share, and each user is resolved through their
            // own pool.
            var (poolA, _) = await _engine.HostPoolAsync("hp-fslogix-a", 0, 0, null, PoolConfiguration(null, null, share));
            var (poolB, _) = await _engine.HostPoolAsync("hp-fslogix-b", 0, 0, null, PoolConfiguration(null, null, share));

            var users = new[] { new UpnHostPool { Upn = "alice@contoso.com", HostPoolId = poolA }, new UpnHostPool { Upn = "bob@contoso.com", HostPoolId = poolB } };
            var removed = await _engine.RunAsync(new Action { Type = ActionType.UserDeleteFsLogixProfiles, Configuration = JsonConvert.SerializeObject(users) });
            // The first pool's folder is removed. The second pool's folder still holds its Logs
            // subfolder and fails with DirectoryNotEmpty, so the action ends Failed with one
            // result line per pool.
            Assert.Equal((ActionState.Failed, "Deleting profiles failed partially or complete: hp-fslogix-a: 1 profiles removed\nhp-fslogix-b: profile bob_S-1-5-21-2 couldn't be removed: DirectoryNotEmpty\n"), (removed.State, removed.Result));
            // Lists the share root: the removed folder is gone and the folder of the user who was
            // not requested remains.
            var left = await _engine.FileAsync("GET", "fsprofiles?restype=directory&comp=list");
            Assert.DoesNotContain("alice", left);
            Assert.Contains("<Name>S-1-5-21-3_carol</Name>", left);
        }
    }
}
