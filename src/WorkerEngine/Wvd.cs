using System.Linq.Expressions;
using Hydra;
using HydraShared;
using HydraShared.DB;
using HydraShared.Entities;
using HydraShared.V2;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace WorkerEngine
{
    /// <summary>
    /// The worker of a scene: keeps the scene's host pools, session hosts and user sessions in memory and in the database
    /// </summary>
    public partial class Wvd
    {
        private readonly SemaphoreSlim _refreshLock = new(1, 1);

        public Wvd(AuthenticationEngine.AuthenticationScene scene, ILogger logger)
        {
            Scene = scene;
            Logger = logger;
            ResourceGraph = new ResourceGraphClass(scene, logger);
        }

        public AuthenticationEngine.AuthenticationScene Scene { get; }
        public Guid SceneId => Scene.Id;
        public ILogger Logger { get; }
        public ResourceGraphClass ResourceGraph { get; }

        /// <summary>
        /// The start rebuilds a worker so tagged (e.g. when the credentials of its scene changed)
        /// </summary>
        public bool RemoveOnNextIteration { get; set; }

        public List<HostPoolObj> HostPoolsObj { get; private set; } = new();

        /// <summary>
        /// The host pool's configuration in the product (stored with the host pool)
        /// </summary>
        public class HostPoolConfiguration
        {
            public Dictionary<string, string> DeploymentTags { get; set; } = new();
            public RolloutConfiguration RolloutConfiguration { get; set; }
            /// <summary>The Azure file share with the pool's FSLogix profile containers</summary>
            public string FsLogixProfileShareResourceId { get; set; }
        }

        /// <summary>
        /// Takes the scene's new settings
        /// </summary>
        /// <returns>true if the credentials changed (the worker has to be rebuilt)</returns>
        public async Task<bool> UpdateSceneAsync()
        {
            var current = AuthenticationEngine.AuthenticationScenes.FirstOrDefault(n => n.Id == SceneId);
            if (current == null || current.CredentialsDiffer(Scene))
                return true;
            Scene.DisplayName = current.DisplayName;
            return false;
        }

        /// <summary>
        /// Reads the scene's host pools with their session hosts and user sessions from Azure and stores them
        /// </summary>
        public async Task RefreshAsync()
        {
            await _refreshLock.WaitAsync();
            try
            {
                var pools = await ResourceGraph.QueryResourceGraph<GeneralResourceClassSimple>("""
                    resources
                    | where type =~ "microsoft.desktopvirtualization/hostpools"
                    | project Id=id, Name=name
                    """);
                if (pools == null)
                    return;

                var client = await Scene.GetAzResArmClientAsync();
                var avd = new AvdArmClient(client);
                var now = DateTime.UtcNow;
                var hostPools = new List<HostPoolObj>();
                await using var db = new HydraDbContext();
                foreach (var pool in pools)
                {
                    var poolJson = await avd.GetAsync(pool.Id);
                    if (poolJson == null)
                        continue;
                    var entity = await StoredAsync(db.HostPools, n => n.Scene == SceneId && n.ResourceId.ToLower() == pool.Id.ToLower(),
                        () => new HostPoolEntity { Id = Guid.NewGuid(), Scene = SceneId, ResourceId = pool.Id });
                    entity.LastSeenUtc = now;
                    var hostPool = HostPoolsObj.FirstOrDefault(n => n.Id == entity.Id) ?? new HostPoolObj(this, entity.Id);
                    hostPool.HostPoolV2Obj = poolJson.ToObject<HostPoolV2>();
                    hostPool.ConfigurationObj = JsonConvert.DeserializeObject<HostPoolConfiguration>(entity.Configuration ?? "") ?? new HostPoolConfiguration();
                    await hostPool.RefreshAsync(db, avd, client, now);
                    hostPools.Add(hostPool);
                }
                await db.SaveChangesAsync();
                HostPoolsObj = hostPools;
            }
            catch (Exception ex)
            {
                await Scene.ServicePrincipalInvalidLoggingTest(ex);
                Logger.LogWarning(ex, "Refreshing the scene {Scene} failed: {Message}", Scene.DisplayName, ex.Message);
            }
            finally
            {
                _refreshLock.Release();
            }
        }

        /// <summary>
        /// The stored entity that matches, or a new one added to the set
        /// </summary>
        private static async Task<T> StoredAsync<T>(DbSet<T> set, Expression<Func<T, bool>> match, Func<T> create) where T : class
        {
            var entity = await set.FirstOrDefaultAsync(match);
            if (entity == null)
            {
                entity = create();
                set.Add(entity);
            }
            return entity;
        }

        /// <summary>
        /// Runs an Azure operation on a resource of the scene; the result's message names the resource and says what happened
        /// </summary>
        private async Task<Result> RunAsync(string name, string what, Func<Task<string>> work)
        {
            try
            {
                return new Result(true, $"{name}: {await work()}");
            }
            catch (Exception ex)
            {
                await Scene.ServicePrincipalInvalidLoggingTest(ex);
                Logger.LogWarning(ex, "{Name}: {What} failed: {Message}", name, what, ex.Message);
                return new Result(false, $"{name}: {what} failed: {ex.Message}");
            }
        }
    }
}
