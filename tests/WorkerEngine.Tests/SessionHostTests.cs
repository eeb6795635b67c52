/*
 * Runs session-host and user-session actions through the shared Engine fixture. Each test checks
 * the returned Action and also reads the resource back by its path to see the change. Every test
 * builds its own host pool with HostPoolAsync under a distinct name, so tests in the shared
 * "Engine" collection work on separate hosts. Judging by the asserts, the second argument is the
 * number of hosts and the third the sessions on each host. The call returns the pool and the
 * session-host ids that the actions target.
 */
using HydraShared;
using HydraShared.DB;
using HydraShared.Entities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using Action = HydraShared.Entities.Action;

namespace WorkerEngine.Tests
{
    /// <summary>
    /// Session-host and user-session actions against a host pool in the stand-in
    /// </summary>
    [Collection("Engine")]
    public class SessionHostTests
    {
        private readonly Engine _engine;

        public SessionHostTests(Engine engine)
        {
            _engine = engine;
        }

        /// <summary>
        /// The VM has the same name as its session host, for example hp-power-0, so both paths come
        /// from that one name.
        /// </summary>
        private static string Vm(string name) => $"{Engine.ResourceGroup}/providers/Microsoft.Compute/virtualMachines/{name}";
        private static string SessionHost(string pool, string name) => $"{Engine.ResourceGroup}/providers/Microsoft.DesktopVirtualization/hostPools/{pool}/sessionHosts/{name}";

        /// <summary>
        /// Reads the VM and takes its power code through Engine.PowerState, which gives strings
        /// such as PowerState/running.
        /// </summary>
        private async Task<string> PowerAsync(string vm) => Engine.PowerState(await _engine.GetAsync(Vm(vm)));
        /// <summary>
        /// Returns only the properties object of the session host, where sessions, allowNewSession
        /// and assignedUser are read.
        /// </summary>
        private async Task<JToken> PropertiesAsync(string pool, string name) => (await _engine.GetAsync(SessionHost(pool, name)))["properties"];

        private async Task<Action> CompletedAsync(ActionType type, Guid target, string configuration = null)
        {
            var action = await _engine.RunAsync(type, target, configuration);
            // Action.Result is passed as the failure message, so a failing handler's text appears
            // in the test output instead of a bare false.
            Assert.True(action.State == ActionState.Completed, action.Result);
            return action;
        }

        [Fact]
        public async Task PowerActions()
        {
            // Builds two hosts with one user session each. hosts[0] takes the power changes and
            // hosts[1] the hibernation with an assigned user.
            var (_, hosts) = await _engine.HostPoolAsync("hp-power", 2, 1);
            var deallocated = await CompletedAsync(ActionType.SessionHostDeallocate, hosts[0]);
            Assert.Equal("hp-power-0: VM deallocated", deallocated.Result);
            // Deallocating is expected to drop the host's session count to 0 as well.
            Assert.Equal(("PowerState/deallocated", 0), (await PowerAsync("hp-power-0"), (int)(await PropertiesAsync("hp-power", "hp-power-0"))["sessions"]));
            await CompletedAsync(ActionType.SessionHostStart, hosts[0]);
            Assert.Equal("PowerState/running", await PowerAsync("hp-power-0"));
            var stopped = await _engine.GetAsync(Vm("hp-power-0"));
            // The second status entry is set to PowerState/stopped and written back with PutAsync,
            // so that restart is tested from a stopped VM.
            stopped["properties"]["instanceView"]["statuses"][1]["code"] = "PowerState/stopped";
            await _engine.PutAsync(Vm("hp-power-0"), stopped);
            await CompletedAsync(ActionType.SessionHostRestart, hosts[0]);
            Assert.Equal("PowerState/running", await PowerAsync("hp-power-0"));

            // maintenance: drain mode during the start and stop, then restored
            var maintenance = await CompletedAsync(ActionType.SessionHostStartAndStopWithMaintenance, hosts[0], Vm("hp-power-0"));
            // The steps are joined with \n in the order they ran. Afterwards the VM is deallocated
            // again and allowNewSession is back to true.
            Assert.Equal("hp-power-0: Drain mode on\nhp-power-0: VM started\nhp-power-0: VM deallocated\nhp-power-0: Drain mode off", maintenance.Result);
            Assert.Equal(("PowerState/deallocated", true), (await PowerAsync("hp-power-0"), (bool)(await PropertiesAsync("hp-power", "hp-power-0"))["allowNewSession"]));

            // hibernation keeps the sessions of an assigned user, unless every user is logged off first
            await CompletedAsync(ActionType.SessionHostAssignUser, hosts[1], "user0@hp-power.com");
            await CompletedAsync(ActionType.SessionHostHibernate, hosts[1]);
            var vm = await _engine.GetAsync(Vm("hp-power-1"));
            Assert.Equal("PowerState/deallocated", Engine.PowerState(vm));
            Assert.Contains(vm["properties"]["instanceView"]["statuses"], n => n["code"].ToString() == "HibernationState/Hibernated");
            // Plain hibernation leaves one session, the one of the assigned user.
            Assert.Equal(1, (int)(await PropertiesAsync("hp-power", "hp-power-1"))["sessions"]);
            var onlyLogoff = await CompletedAsync(ActionType.SessionHostHibernateOnlyLogoffUsers, hosts[1]);
            // The expected text holds the host prefix twice: once for the action and once inside
            // the logoff step's own message.
            Assert.Equal("hp-power-1: hp-power-1: 1 user sessions logged off; VM hibernated", onlyLogoff.Result);
            Assert.Equal(0, (int)(await PropertiesAsync("hp-power", "hp-power-1"))["sessions"]);
        }

        [Fact]
        public async Task LogonAndUserSessions()
        {
            // Builds two hosts with two sessions each, so hp-users-0 has exactly two sessions to
            // message and then log off.
            var (_, hosts) = await _engine.HostPoolAsync("hp-users", 2, 2);
            await CompletedAsync(ActionType.SessionHostDisableLogon, hosts[0]);
            Assert.False((bool)(await PropertiesAsync("hp-users", "hp-users-0"))["allowNewSession"]);
            await CompletedAsync(ActionType.SessionHostEnableLogon, hosts[0]);
            Assert.True((bool)(await PropertiesAsync("hp-users", "hp-users-0"))["allowNewSession"]);

            // Message actions take a JSON configuration with MessageTitle and MessageBody.
            var message = JsonConvert.SerializeObject(new { MessageTitle = "Maintenance", MessageBody = "Please log off" });
            Assert.Equal("hp-users-0: message sent to 2 user sessions", (await CompletedAsync(ActionType.SessionHostMessageUsers, hosts[0], message)).Result);
            var received = await _engine.ReceivedAsync("standin/messages");
            // Received messages are filtered by the session path of hp-users-0 and by the body, so
            // messages recorded for other hosts do not change the count of 2.
            Assert.Equal(2, received.Count(n => n["userSessionId"].ToString().StartsWith(SessionHost("hp-users", "hp-users-0")) && n["messageBody"].ToString() == "Please log off"));
            Assert.Equal("hp-users-0: 2 user sessions logged off", (await CompletedAsync(ActionType.SessionHostLogoffUsers, hosts[0])).Result);
            Assert.Equal(0, (int)(await PropertiesAsync("hp-users", "hp-users-0"))["sessions"]);

            // User-session actions target the database id, not the resource path. The id is found
            // by ResourceId, for example .../sessionHosts/hp-users-1/userSessions/1, and Single
            // throws if that row is missing or doubled.
            Guid UserSession(int number)
            {
                using var db = new HydraDbContext();
                return db.UserSessions.Single(n => n.ResourceId == SessionHost("hp-users", "hp-users-1") + "/userSessions/" + number).Id;
            }
            await CompletedAsync(ActionType.UserSessionMessage, UserSession(1), message);
            Assert.Contains(await _engine.ReceivedAsync("standin/messages"), n => n["userSessionId"].ToString() == SessionHost("hp-users", "hp-users-1") + "/userSessions/1");
            await CompletedAsync(ActionType.UserSessionDisconnect, UserSession(1));
            // Disconnect keeps the session resource but sets its sessionState to Disconnected.
            Assert.Equal("Disconnected", (await _engine.GetAsync(SessionHost("hp-users", "hp-users-1") + "/userSessions/1"))["properties"]["sessionState"].ToString());
            Assert.Equal("user1@hp-users.com: Session logged off", (await CompletedAsync(ActionType.UserSessionLogoff, UserSession(2))).Result);
            // Logoff removes the session resource, so GetAsync returns null.
            Assert.Null(await _engine.GetAsync(SessionHost("hp-users", "hp-users-1") + "/userSessions/2"));
        }

        [Fact]
        public async Task AssignmentNoteAndSchedulesAreStored()
        {
            var (_, hosts) = await _engine.HostPoolAsync("hp-settings", 1, 0);
            await CompletedAsync(ActionType.SessionHostAssignUser, hosts[0], "alice@contoso.com");
            Assert.Equal("alice@contoso.com", (await PropertiesAsync("hp-settings", "hp-settings-0"))["assignedUser"].ToString());

            // A 250-character note is expected to be stored cut down to its first 200 characters.
            await CompletedAsync(ActionType.SessionHostSetNote, hosts[0], new string('n', 250));
            // One enabled schedule that starts the host at 07:00. The action configuration is this
            // array serialized as JSON.
            var schedules = new[] { new SessionHostAdvanced.SessionHostAdvancedScheduleClass { Enabled = true, Action = ActionType.SessionHostStart, TimeFrom = new TimeSpan(7, 0, 0) } };
            Assert.Equal("hp-settings-0: 1 schedules set", (await CompletedAsync(ActionType.SessionHostSchedulesSet, hosts[0], JsonConvert.SerializeObject(schedules))).Result);
            await using var db = new HydraDbContext();
            // The note and schedules are kept in the Advanced JSON column of the SessionHosts row,
            // so they are read from the database rather than from the resource.
            var advanced = JsonConvert.DeserializeObject<SessionHostAdvanced>(db.SessionHosts.Single(n => n.Id == hosts[0]).Advanced);
            Assert.Equal(new string('n', 200), advanced.Note);
            Assert.Equal((ActionType.SessionHostStart, new TimeSpan(7, 0, 0)), (advanced.Schedules.Single().Action, advanced.Schedules.Single().TimeFrom));
        }

        [Fact]
        public async Task BatchRunsAnActionForEachTarget()
        {
            var (hostPool, hosts) = await _engine.HostPoolAsync("hp-batch", 2, 0);
            // Both session-host ids go into one ActionsBody, and the batch runs the DisableLogon
            // action for each id.
            var body = JsonConvert.SerializeObject(new ActionsBody { Action = ActionType.SessionHostDisableLogon, Ids = hosts });
            var batch = await _engine.RunAsync(new Action { Type = ActionType.Batch, ResourceType = ResourceType.SessionHost, Configuration = body });
            // The result counts the jobs started and the jobs that failed, here 2 and 0.
            Assert.Equal((ActionState.Completed, "2 jobs started. Jobs failed: 0"), (batch.State, batch.Result));
            // hosts[1] is checked to show that the batch reached past the first id.
            Assert.False((bool)(await PropertiesAsync("hp-batch", "hp-batch-1"))["allowNewSession"]);

            // The same body with ResourceType HostPool is refused with Error, because batches
            // accept only session hosts and user sessions.
            var wrong = await _engine.RunAsync(new Action { Type = ActionType.Batch, ResourceType = ResourceType.HostPool, Configuration = body });
            Assert.Equal((ActionState.Error, "Batch is only allowed for session hosts and user sessions right now"), (wrong.State, wrong.Result));
        }

        [Fact]
        public async Task UnknownTargetsEndInError()
        {
            // One random id that matches no row is used for all three types, so each handler has
            // to give its own not-found message.
            var unknown = Guid.NewGuid();
            Assert.Equal((ActionState.Error, "Session host not found"), await StateAsync(ActionType.SessionHostStart));
            Assert.Equal((ActionState.Error, "User session not found"), await StateAsync(ActionType.UserSessionLogoff));
            Assert.Equal((ActionState.Error, "Host pool not not found"), await StateAsync(ActionType.HostPoolAddSessionHosts));

            async Task<(ActionState, string)> StateAsync(ActionType type)
            {
                // The "{}" configuration parses for every handler, so the failure comes from
                // looking up the target.
                var action = await _engine.RunAsync(type, unknown, "{}");
                return (action.State, action.Result);
            }
        }
    }
}
