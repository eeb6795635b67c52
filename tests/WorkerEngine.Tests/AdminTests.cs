using HydraShared;
using HydraShared.DB;
using HydraShared.Entities;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Xunit;
using Action = HydraShared.Entities.Action;

namespace WorkerEngine.Tests
{
    /// <summary>
    /// Tenants, access, security, logs, the maker's backend and the licence
    /// </summary>
    [Collection("Engine")]
    public class AdminTests
    {
        private readonly Engine _engine;
        /// <summary>
        /// Used only to decrypt the stored secrets, so that each assertion can compare them with
        /// the plain values the test supplied.
        /// </summary>
        private readonly AuthenticationEngine.AuthenticationScene _crypto = new();

        public AdminTests(Engine engine)
        {
            _engine = engine;
        }

        /// <summary>
        /// The array is taken as the full list of scenes. A scene left out of it is gone
        /// afterwards, as happens to the "Other" scene in the second test.
        /// </summary>
        private Task<Action> StoreScenesAsync(params Scene[] scenes)
        {
            return _engine.RunAsync(new Action { Type = ActionType.SceneStoreConfiguration, Configuration = JsonConvert.SerializeObject(scenes) });
        }

        private static async Task<Scene> StoredSceneAsync()
        {
            // Single throws unless exactly one stored scene has the fixture's id.
            return (await Repository.ScenesGetAsync(true)).Single(n => n.Id == Engine.SceneId);
        }

        [Fact]
        public async Task ServicePrincipalIsTestedWithItsSecretStoredEncrypted()
        {
            var connection = new SceneTestConnection { TenantId = Engine.TenantId, ApplicationId = Engine.AppId, ApplicationSecret = Engine.Secret, Endpoints = "AzureStandIn" };
            var tested = await _engine.RunAsync(new Action { Type = ActionType.SceneTestServicePrincipal, Configuration = JsonConvert.SerializeObject(connection) });
            Assert.Equal((ActionState.Completed, "Seeing 1 subscriptions. Name of the first subscription: Stand-in subscription"), (tested.State, tested.Result));
            // The action's stored Configuration must hold the secret in encrypted form. Decrypting
            // it gives back the plain secret that was sent.
            Assert.Equal(Engine.Secret, _crypto.DecryptString(JsonConvert.DeserializeObject<SceneTestConnection>(tested.Configuration).ApplicationSecret));

            connection.ApplicationSecret = "wrong";
            var failed = await _engine.RunAsync(new Action { Type = ActionType.SceneTestServicePrincipal, Configuration = JsonConvert.SerializeObject(connection) });
            Assert.Equal(ActionState.Error, failed.State);
            Assert.StartsWith("Authentication failed: ClientSecretCredential authentication failed", failed.Result);
        }

        [Fact]
        public async Task ScenesAreStoredEncryptedAndWorkersWithOtherCredentialsAreRebuilt()
        {
            // SceneStored is the fixture's own earlier save of the scene, checked here before
            // anything else changes.
            Assert.Equal((ActionState.Completed, "Tenant configuration saved"), (_engine.SceneStored.State, _engine.SceneStored.Result));
            var scene = await StoredSceneAsync();
            Assert.Equal(Engine.Secret, _crypto.DecryptString(scene.AadApplicationSecretEncrypted));
            var worker = WorkerEngine.WorkerThreats.Single(n => n.SceneId == Engine.SceneId);

            // The secrets of this scene are plain strings, which the assertions further down
            // expect to find stored encrypted.
            var other = new Scene { Id = Guid.NewGuid(), DisplayName = "Other", AadApplicationSecretEncrypted = "other-secret", ResApplicationSecretEncrypted = "res-secret" };
            Assert.Equal(ActionState.Completed, (await StoreScenesAsync(scene, other)).State);
            // The fixture scene is sent back with its already encrypted secret, and the stored
            // value stays the same, so the secret is not encrypted a second time.
            Assert.Equal(scene.AadApplicationSecretEncrypted, (await StoredSceneAsync()).AadApplicationSecretEncrypted);
            var otherStored = (await Repository.ScenesGetAsync(true)).Single(n => n.Id == other.Id);
            Assert.Equal(("other-secret", "res-secret"), (_crypto.DecryptString(otherStored.AadApplicationSecretEncrypted), _crypto.DecryptString(otherStored.ResApplicationSecretEncrypted)));
            // The credentials are unchanged, so the running worker is not flagged for rebuilding.
            Assert.False(worker.RemoveOnNextIteration);

            // The same scene id with a different secret flags the worker. Since this list leaves
            // out "Other", that scene is removed.
            Assert.Equal(ActionState.Completed, (await StoreScenesAsync(new Scene { Id = Engine.SceneId, DisplayName = "Stand-in", Enabled = true, AadTenantId = Guid.Parse(Engine.TenantId), AadApplicationId = Guid.Parse(Engine.AppId), AadApplicationSecretEncrypted = "changed", AadEndpoints = "AzureStandIn" })).State);
            Assert.True(worker.RemoveOnNextIteration);
            Assert.DoesNotContain(await Repository.ScenesGetAsync(true), n => n.Id == other.Id);

            // Restores the real secret so that the later tests can authenticate. Updating the
            // workers then replaces the flagged worker with a new instance.
            scene.AadApplicationSecretEncrypted = Engine.Secret;
            await StoreScenesAsync(scene);
            await WorkerEngine.WorkerThreatsUpdateAsync();
            Assert.NotSame(worker, WorkerEngine.WorkerThreats.Single(n => n.SceneId == Engine.SceneId));
        }

        [Fact]
        public async Task RoleBasedAccessesAreStoredOrRefused()
        {
            var hostPool = Guid.NewGuid();
            var group = Guid.NewGuid();
            // The first name has spaces around it and the group id is upper case. The assertions
            // expect the name trimmed and the id stored in Guid's lower-case form.
            var views = new List<RoleBasedAccessView>
            {
                new() { Id = Guid.NewGuid(), Role = "Admin", UpnOrGroupName = " alice@contoso.com ", SceneHpIdf = $"{Engine.SceneId};{hostPool}" },
                new() { Id = Guid.NewGuid(), Role = "Reader", UpnOrGroupName = group.ToString().ToUpper(), SceneHpIdf = $"{Engine.SceneId};{hostPool}" }
            };
            var saved = await _engine.RunAsync(new Action { Type = ActionType.SceneStoreRoleBasedAccesses, Configuration = JsonConvert.SerializeObject(views) });
            Assert.Equal((ActionState.Completed, "Roles saved", Engine.SceneId), (saved.State, saved.Result, saved.Scene));
            await using (var db = new HydraDbContext())
            {
                var rbacs = await db.RoleBasedAccesses.OrderBy(n => n.Role).ToListAsync();
                // Sorting by Role puts "Admin" before "Reader". Indexing the rows assumes the
                // table holds just these two after the save. A name with an address gets an empty
                // GroupId and the host pool from the second part of SceneHpIdf. A group gets its
                // GUID and the scene from the first part.
                Assert.Equal(("alice@contoso.com", Guid.Empty, hostPool), (rbacs[0].UpnOrGroupName, rbacs[0].GroupId, rbacs[0].HostPoolId));
                Assert.Equal((group.ToString(), group, Engine.SceneId), (rbacs[1].UpnOrGroupName, rbacs[1].GroupId, rbacs[1].SceneId));
            }

            // A bare name, with no @ and not a GUID, makes the whole save fail with the error
            // text.
            views[0].UpnOrGroupName = "alice";
            var refused = await _engine.RunAsync(new Action { Type = ActionType.SceneStoreRoleBasedAccesses, Configuration = JsonConvert.SerializeObject(views) });
            Assert.Equal((ActionState.Error, "RBAC couldn't saved. Check the configuration and try again"), (refused.State, refused.Result));
        }

        [Fact]
        public async Task SecurityUpdateRenewsCryptoKeyAndSqlPassword()
        {
            var connectionString = HydraDbContext.ConnectionString;
            var before = await StoredSceneAsync();
            var updated = await _engine.RunAsync(new Action { Type = ActionType.SecurityUpdate });
            Assert.Equal((ActionState.Done, "Security settings updated"), (updated.State, updated.Result));
            var after = await StoredSceneAsync();
            // The ciphertext differs but still decrypts to the same secret, so the secret was
            // re-encrypted under a new key.
            Assert.NotEqual(before.AadApplicationSecretEncrypted, after.AadApplicationSecretEncrypted);
            Assert.Equal(Engine.Secret, _crypto.DecryptString(after.AadApplicationSecretEncrypted));
            Assert.NotEqual(connectionString, HydraDbContext.ConnectionString);
            // Pooling is turned off so that the old password is really checked, instead of an open
            // pooled connection being handed back.
            await Assert.ThrowsAsync<Npgsql.PostgresException>(async () => await new Npgsql.NpgsqlConnection(connectionString + ";Pooling=false").OpenAsync());
            // After the switch, the engine still takes actions: one of type None ends as Canceled.
            Assert.Equal(ActionState.Canceled, (await _engine.RunAsync(new Action { Type = ActionType.None })).State);

            SystemState key;
            await using (var db = new HydraDbContext())
            {
                // The key read here is the new one that encrypted the stored secret. AsNoTracking
                // lets a fresh context add it back later as a new row.
                key = await db.SystemStates.AsNoTracking().SingleAsync(n => n.Type == SystemStateType.CryptoKey);
                await db.SystemStates.Where(n => n.Type == SystemStateType.CryptoKey).ExecuteDeleteAsync();
            }
            // With no key row, the update fails, and the message of the failed lookup appears in
            // the result.
            var failed = await _engine.RunAsync(new Action { Type = ActionType.SecurityUpdate });
            Assert.Equal((ActionState.Error, "Crypto-Key change failed: Sequence contains no elements.; "), (failed.State, failed.Result));

            await using (var db = new HydraDbContext())
            {
                db.SystemStates.Add(key);
                await db.SaveChangesAsync();
                // Restores the key, the role's password and the connection string, so that later
                // tests in the collection can still connect and decrypt.
                await db.Database.ExecuteSqlRawAsync("ALTER ROLE workerengine PASSWORD 'workerengine'");
            }
            HydraDbContext.ConnectionString = connectionString;
        }

        [Fact]
        public async Task LogFileIsCopiedToTheExchangePath()
        {
            // Deleting the old copy first means the assertion reads a file written by this action,
            // and File.Delete does not throw when the file is absent.
            File.Delete(Path.Combine(_engine.ExchangePath, "WorkerEngine.log"));
            var copied = await _engine.RunAsync(new Action { Type = ActionType.ProvideLogs });
            Assert.Equal((ActionState.Done, "Logfile copied"), (copied.State, copied.Result));
            Assert.Contains("WorkerEngine started", await File.ReadAllTextAsync(Path.Combine(_engine.ExchangePath, "WorkerEngine.log")));
        }

        [Fact]
        public async Task MakersBackendRefusesScriptsAndLicence()
        {
            var scripts = await _engine.RunAsync(new Action { Type = ActionType.ScriptsAndCollectionsUpdate });
            Assert.Equal((ActionState.Failed, "Unable to update the scripts and collections: Response status code does not indicate success: 403 (Forbidden)."), (scripts.State, scripts.Result));

            var usage = await _engine.ReceivedAsync("api/logs");
            Assert.Contains(usage, n => n["logType"].ToString() == "ConcurrentUserUsage" && n["body"]["SceneName"].ToString() == "All");

            // the licence job waits up to 5 minutes before it asks the backend
            var licence = await Engine.WaitForAsync(async () => (await Repository.JobsGetAsync(true)).Single(n => n.Type == JobType.LicenseUpdate), n => !string.IsNullOrEmpty(n.Result), 330);
            Assert.Contains("Error message: Response status code does not indicate success: 403 (Forbidden).", licence.Result);
            // A refused licence request leaves the job Pending, rescheduled for later, and sets no
            // product interaction.
            Assert.Equal(JobState.Pending, licence.State);
            Assert.True(licence.NextRunUtc > DateTime.UtcNow);
            Assert.Null(HydraLicense.ProductInteractionHydra);
        }
    }
}
