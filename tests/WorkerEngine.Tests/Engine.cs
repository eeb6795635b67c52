/*
 * Starts the whole system once for every test in the "Engine" collection. It launches the
 * AzureStandIn web app on a free local port, recreates a PostgreSQL test database, and seeds
 * leftover actions and a cleanup job. It then starts WorkerEngine with short intervals and
 * endpoint settings pointed at that app, and registers a tenant, subscription, resource group and
 * scene. Tests submit actions through RunAsync, poll with WaitForAsync, and shape the Azure side
 * with PutAsync, VmAsync and HostPoolAsync, which use the bearer token fetched during start. Test
 * parallelization is disabled for the assembly because all tests share this database, engine and
 * static connection settings.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using HydraShared.DB;
using HydraShared.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;
using Action = HydraShared.Entities.Action;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WorkerEngine.Tests
{
    /// <summary>
    /// Binds the fixture to the collection name, so xUnit creates one Engine and shares it across
    /// every class marked with that collection.
    /// </summary>
    [CollectionDefinition("Engine")]
    public class EngineCollection : ICollectionFixture<Engine>
    {
    }

    /// <summary>
    /// The program as it runs: a test database, the Azure stand-in (stubs/AzureStandIn) and the engine's own start.
    /// The stand-in's tenant is stored as scene the way a user does it, with a SceneStoreConfiguration action.
    /// </summary>
    public class Engine : IAsyncLifetime
    {
        /// <summary>
        /// The scene is stored with the tenant, application and secret values, and the token
        /// request uses them as well.
        /// </summary>
        public const string TenantId = "11111111-2222-4333-8444-555555555555";
        public const string AppId = "66666666-7777-4888-8999-000000000000";
        public const string Secret = "stand-in-secret";
        public const string Subscription = "/subscriptions/00000000-aaaa-4bbb-8ccc-000000000001";
        /// <summary>
        /// Ids are built by concatenation and start with a slash, so they can be appended to the
        /// base URL as paths.
        /// </summary>
        public const string ResourceGroup = Subscription + "/resourceGroups/rg-avd";
        public const string Subnet = ResourceGroup + "/providers/Microsoft.Network/virtualNetworks/vnet/subnets/default";
        public static readonly Guid SceneId = Guid.Parse("5ce7e000-0000-4000-8000-000000000001");
        /// <summary>
        /// Id of the cleanup job. The fixture stores this job before the engine starts, and tests
        /// look it up by this id.
        /// </summary>
        public static readonly Guid CleanupJobId = Guid.Parse("64b5baf6-b0d1-4bc4-aa0e-20a171ec193e");

        /// <summary>
        /// The child process. DisposeAsync kills it together with its process tree.
        /// </summary>
        private Process _standIn;
        /// <summary>
        /// One client for every call. It receives the bearer header only after start, so the
        /// readiness probe and the token request go out without it.
        /// </summary>
        private readonly HttpClient _http = new();

        public string Url { get; private set; }
        /// <summary>
        /// A new temporary directory per fixture instance, passed to the engine as
        /// Config:LocalExchangePath.
        /// </summary>
        public string ExchangePath { get; } = Directory.CreateTempSubdirectory("exchange").FullName;
        /// <summary>
        /// One SessionHostStart action in each of the states Inprogress, Wait4Canceling and Open,
        /// kept so tests can check what the engine did with them.
        /// </summary>
        public List<Action> LeftOverActions { get; } = new();
        /// <summary>
        /// Result of the SceneStoreConfiguration action, available to tests once InitializeAsync
        /// has returned.
        /// </summary>
        public Action SceneStored { get; private set; }

        public async Task InitializeAsync()
        {
            // Walks up from the output directory to the first folder that contains .ci. If none
            // exists, GetDirectoryName eventually returns null and Path.Combine throws.
            var root = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, ".ci")))
                root = Path.GetDirectoryName(root);
            // Binding to port 0 lets the operating system choose a free port. The listener is
            // stopped at once so the child process can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = $"https://localhost:{port}/";

            // If several builds exist, the most recently written AzureStandIn.dll is used.
            var standInDll = Directory.GetFiles(Path.Combine(root, "stubs", "AzureStandIn", "bin"), "AzureStandIn.dll", SearchOption.AllDirectories).OrderBy(File.GetLastWriteTimeUtc).Last();
            var start = new ProcessStartInfo("dotnet", $"\"{standInDll}\" --urls {Url}") { WorkingDirectory = Path.GetDirectoryName(standInDll), RedirectStandardOutput = true };
            // Kestrel reads the HTTPS certificate and key from these environment variables; the
            // double underscores map to nested configuration keys.
            start.Environment["Kestrel__Certificates__Default__Path"] = Path.Combine(root, ".standin", "localhost.crt");
            start.Environment["Kestrel__Certificates__Default__KeyPath"] = Path.Combine(root, ".standin", "localhost.key");
            // A page size of 1 makes every Resource Graph result span one page per item.
            start.Environment["ResourceGraphPageSize"] = "1";
            _standIn = Process.Start(start);
            // Polls up to 100 times with 200 ms between tries, about 20 seconds. If the app never
            // answers, start-up goes on and later calls fail.
            for (var i = 0; i < 100 && !await AnswersAsync(); i++)
                await Task.Delay(200);

            // The connection string from appsettings.json is first used to drop and recreate the
            // test database, then switched to that database.
            var settings = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json").Build();
            var connection = new NpgsqlConnectionStringBuilder(settings["Config:ConnectionString"]);
            HydraDbContext.ConnectionString = connection.ConnectionString;
            await using (var db = new HydraDbContext())
            {
                // WITH (FORCE) ends other sessions, so the drop succeeds even while connections to
                // the database are still open.
                await db.Database.ExecuteSqlRawAsync("DROP DATABASE IF EXISTS workerengine_test WITH (FORCE)");
                await db.Database.ExecuteSqlRawAsync("CREATE DATABASE workerengine_test");
            }
            connection.Database = "workerengine_test";
            // Interval settings are cut to one or two seconds so that the tests' polls, which give
            // up after 60 or 120 seconds, see engine work promptly.
            var overrides = new Dictionary<string, string>
            {
                ["Config:ConnectionString"] = connection.ConnectionString,
                ["Config:ActionsEngineReadJobsEachSeconds"] = "1",
                ["Config:JobsEngineReadJobsEachSeconds"] = "1",
                ["Config:MasterJobEngineReadConfigEachSeconds"] = "1",
                ["Config:AutoadaptFileSharesIntervalMinutes"] = "0",
                ["Config:WorkerThreatsRefreshSeconds"] = "2",
                ["Config:LocalExchangePath"] = ExchangePath
            };
            // Every setting whose value begins with the default local base URL is rewritten to the
            // chosen port, so these endpoints reach the AzureStandIn process.
            foreach (var setting in settings.AsEnumerable().Where(n => n.Value?.StartsWith("https://localhost:5443/") == true))
                overrides[setting.Key] = setting.Value.Replace("https://localhost:5443/", Url);

            // actions a previous run of the engine left behind
            await Repository.InitializeAsync(connection.ConnectionString);
            foreach (var state in new[] { ActionState.Inprogress, ActionState.Wait4Canceling, ActionState.Open })
                LeftOverActions.Add(new Action { Type = ActionType.SessionHostStart, State = state, CreatedFrom = "previous run" });
            await Repository.ActionsSetOrUpdateAsync(LeftOverActions);
            // The cleanup job's next run is a day away, so it runs only when a test moves
            // NextRunUtc forward.
            await Repository.JobsSetOrUpdateAsync(new Job { Id = CleanupJobId, Name = "Database clean-up", Description = "Stored by a previous run", IsEnabled = true, ReScheduleInMinutes = 1440, NextRunUtc = DateTime.UtcNow.AddDays(1) });

            // The settings file is added first and the overrides second, so the in-memory values
            // win.
            await WorkerEngine.StartAsync(new ConfigurationBuilder().AddConfiguration(settings).AddInMemoryCollection(overrides).Build());

            // Client-credentials token request at the tenant's token endpoint. The returned access
            // token becomes the default Authorization header for all later calls.
            var token = JObject.Parse(await (await _http.PostAsync(Url + TenantId + "/oauth2/v2.0/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["client_id"] = AppId, ["client_secret"] = Secret, ["scope"] = Url + ".default", ["grant_type"] = "client_credentials"
            }))).Content.ReadAsStringAsync());
            _http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token["access_token"].ToString());
            // Registers the tenant, subscription and resource group that the scene and the VM
            // helpers rely on.
            await PutAsync("/tenants/" + TenantId, new { tenantId = TenantId });
            await PutAsync(Subscription, new { displayName = "Stand-in subscription" });
            await PutAsync(ResourceGroup, new { location = "westeurope" });

            // Stores the scene through an action, as the web layer would. Configuration is an
            // array of scenes, and AadEndpoints names AzureStandIn.
            SceneStored = await RunAsync(new Action
            {
                Type = ActionType.SceneStoreConfiguration,
                CreatedFrom = "admin@contoso.com",
                Configuration = JsonConvert.SerializeObject(new[]
                {
                    new Scene { Id = SceneId, DisplayName = "Stand-in", Enabled = true, AadTenantId = Guid.Parse(TenantId), AadApplicationId = Guid.Parse(AppId), AadApplicationSecretEncrypted = Secret, AadEndpoints = "AzureStandIn" }
                })
            });
        }

        public Task DisposeAsync()
        {
            // Kill(true) also ends child processes. The test database and the exchange directory
            // are left in place.
            _standIn?.Kill(true);
            return Task.CompletedTask;
        }

        private async Task<bool> AnswersAsync()
        {
            try
            {
                // Readiness probe that returns true once GET teams succeeds. Connection failures
                // count as not ready; other exceptions propagate.
                return (await _http.GetAsync(Url + "teams")).IsSuccessStatusCode;
            }
            catch (HttpRequestException)
            {
                return false;
            }
        }

        /// <summary>
        /// Stores the action as the web layer does and waits until the engine has finished it
        /// </summary>
        public async Task<Action> RunAsync(Action action, int timeoutSeconds = 120)
        {
            // Stores the action, then polls every 250 ms until its state is neither Open nor
            // Inprogress. Any other state, including Error, ends the wait.
            await Repository.ActionSetOrUpdateAsync(action);
            for (var end = DateTime.UtcNow.AddSeconds(timeoutSeconds); DateTime.UtcNow < end; await Task.Delay(250))
            {
                var stored = await Repository.ActionGetAsync(action.Id);
                if (stored.State != ActionState.Open && stored.State != ActionState.Inprogress)
                    return stored;
            }
            // On timeout, rereads the action so the message carries its last Result.
            throw new TimeoutException($"{action.Type} did not finish: {(await Repository.ActionGetAsync(action.Id)).Result}");
        }

        public Task<Action> RunAsync(ActionType type, Guid targetId, string configuration = null)
        {
            // This overload sets a fixed tester CreatedFrom; the other overload keeps whatever the
            // caller set.
            return RunAsync(new Action { Type = type, TargetId = targetId, Configuration = configuration, CreatedFrom = "tester@contoso.com" });
        }

        /// <summary>
        /// Waits until the condition holds
        /// </summary>
        public static async Task<T> WaitForAsync<T>(Func<Task<T>> read, Func<T, bool> condition, int timeoutSeconds = 60)
        {
            // Reads once before the first check, so a condition that already holds costs no delay.
            // After the timeout, the last value is returned even if the condition is still false,
            // leaving the caller's assertion to fail.
            var value = await read();
            for (var end = DateTime.UtcNow.AddSeconds(timeoutSeconds); !condition(value) && DateTime.UtcNow < end; value = await read())
                await Task.Delay(250);
            return value;
        }

        #region The stand-in's Azure

        public async Task<JObject> PutAsync(string id, object body)
        {
            // Ids begin with a slash, so the trailing slash of Url is trimmed to avoid a double
            // slash. Every call sends the same api-version.
            var response = await _http.PutAsync(Url.TrimEnd('/') + id + "?api-version=2024-04-03", new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
            response.EnsureSuccessStatusCode();
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        public async Task DeleteAsync(string id)
        {
            (await _http.DeleteAsync(Url.TrimEnd('/') + id + "?api-version=2024-04-03")).EnsureSuccessStatusCode();
        }

        /// <returns>the resource, or null if it doesn't exist</returns>
        public async Task<JObject> GetAsync(string id)
        {
            var response = await _http.GetAsync(Url.TrimEnd('/') + id + "?api-version=2024-04-03");
            // A 404 response becomes null; any other error status throws.
            return response.StatusCode == HttpStatusCode.NotFound ? null : JObject.Parse(await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync());
        }

        /// <summary>
        /// What the stand-in received: teams, api/logs, standin/runcommands, standin/messages
        /// </summary>
        public async Task<JArray> ReceivedAsync(string path)
        {
            return JArray.Parse(await _http.GetStringAsync(Url + path));
        }

        /// <summary>
        /// A request to the stand-in's Azure Files (a path ending with "/" is a directory)
        /// </summary>
        public async Task<string> FileAsync(string method, string path)
        {
            // A trailing slash is removed and replaced by the directory query, so share/dir/
            // becomes share/dir?restype=directory.
            var request = new HttpRequestMessage(new HttpMethod(method), Url + path.TrimEnd('/') + (path.EndsWith("/") ? "?restype=directory" : ""));
            request.Headers.Add("x-ms-version", "2025-05-05");
            request.Headers.TryAddWithoutValidation("Authorization", "SharedKey fslogix:test");
            return await (await _http.SendAsync(request)).EnsureSuccessStatusCode().Content.ReadAsStringAsync();
        }

        public static string PowerState(JObject vm)
        {
            // Returns the first status code that starts with PowerState/, for example
            // PowerState/running. It throws if there is none.
            return vm["properties"]["instanceView"]["statuses"].Select(n => n["code"].ToString()).First(n => n.StartsWith("PowerState/"));
        }

        /// <summary>
        /// A VM with its OS disk and NIC in the resource group
        /// </summary>
        public async Task<string> VmAsync(string name, string powerState = "running", string image = null)
        {
            // The disk and NIC are created first because the VM body references the ids they
            // return.
            var disk = await PutAsync($"{ResourceGroup}/providers/Microsoft.Compute/disks/{name}-osdisk", new
            {
                location = "westeurope",
                sku = new { name = "Standard_LRS" },
                properties = new { diskSizeGB = 128, osType = "Windows", creationData = new { createOption = "Empty" } }
            });
            var nic = await PutAsync($"{ResourceGroup}/providers/Microsoft.Network/networkInterfaces/{name}-nic", new
            {
                location = "westeurope",
                properties = new { ipConfigurations = new[] { new { name = "ipconfig1", properties = new { primary = true, subnet = new { id = Subnet } } } } }
            });
            // The instance view is written directly, so the VM is in the requested power state at
            // once. imageReference stays null when no image is given.
            var vm = await PutAsync($"{ResourceGroup}/providers/Microsoft.Compute/virtualMachines/{name}", new
            {
                location = "westeurope",
                properties = new
                {
                    hardwareProfile = new { vmSize = "Standard_D2s_v3" },
                    storageProfile = new
                    {
                        imageReference = image == null ? null : new { id = image },
                        osDisk = new { name = $"{name}-osdisk", osType = "Windows", createOption = "FromImage", deleteOption = "Delete", managedDisk = new { id = disk["id"] } }
                    },
                    networkProfile = new { networkInterfaces = new[] { new { id = nic["id"], properties = new { primary = true } } } },
                    instanceView = new { statuses = new[] { new { code = "ProvisioningState/succeeded" }, new { code = "PowerState/" + powerState } } }
                }
            });
            return vm["id"].ToString();
        }

        /// <summary>
        /// A host pool with session hosts (each with its VM) and user sessions; the engine's worker has read it
        /// </summary>
        /// <returns>the host pool's id and the session hosts' ids in the engine</returns>
        public async Task<(Guid HostPool, List<Guid> SessionHosts)> HostPoolAsync(string name, int hosts, int sessionsPerHost, object properties = null, string configuration = null)
        {
            // Without properties, the host pool is Pooled with BreadthFirst load balancing.
            var hostPool = $"{ResourceGroup}/providers/Microsoft.DesktopVirtualization/hostPools/{name}";
            await PutAsync(hostPool, new { location = "westeurope", properties = properties ?? new { hostPoolType = "Pooled", loadBalancerType = "BreadthFirst" } });
            // Hosts are named name-0, name-1 and so on. Session paths are numbered from 1 and
            // users from user0, so two hosts with two sessions each both hold user0 and user1.
            for (var i = 0; i < hosts; i++)
            {
                var vm = await VmAsync($"{name}-{i}");
                await PutAsync($"{hostPool}/sessionHosts/{name}-{i}", new { properties = new { resourceId = vm, status = "Available", allowNewSession = true } });
                for (var j = 0; j < sessionsPerHost; j++)
                    await PutAsync($"{hostPool}/sessionHosts/{name}-{i}/userSessions/{j + 1}", new { properties = new { userPrincipalName = $"user{j}@{name}.com", sessionState = "Active" } });
            }
            // Runs the worker refresh at once instead of waiting for its timer, so the host pool
            // is already in the database when it is read below.
            await WorkerEngine.WorkerThreatsUpdateAsync();
            await using var db = new HydraDbContext();
            var entity = db.HostPools.Single(n => n.ResourceId == hostPool);
            // The configuration is written straight to the entity, and the worker is refreshed
            // again so the engine works with it.
            if (configuration != null)
            {
                entity.Configuration = configuration;
                await db.SaveChangesAsync();
                await WorkerEngine.WorkerThreatsUpdateAsync();
            }
            // Ids are ordered by ResourceId as a string. This matches creation order only up to
            // ten hosts, because name-10 sorts before name-2.
            return (entity.Id, db.SessionHosts.Where(n => n.HostPoolId == entity.Id).OrderBy(n => n.ResourceId).Select(n => n.Id).ToList());
        }

        #endregion
    }
}
