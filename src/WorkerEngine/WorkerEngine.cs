/*
 * Starts the engine. Main builds the configuration from appsettings.json, environment variables
 * and the command line, where later sources override earlier ones. It then runs StartAsync and
 * keeps the process alive. StartAsync loads the settings before anything reads Config, sets up
 * logging, initializes the repository and loads the scenes, and builds one worker per scene. It
 * then starts a background loop that repeats the worker update and initializes the action, job and
 * master-job engines with the shared logger and mapper. The worker list is replaced under a static
 * semaphore, so the first update and the loop never interleave.
 */
using AutoMapper;
using HydraShared;
using HydraShared.Entities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace WorkerEngine
{
    /// <summary>
    /// The start of the engine: settings, logging, database, the scenes with their workers, then the action, job and master-job loops
    /// </summary>
    public class WorkerEngine
    {
        private static readonly SemaphoreSlim _workerThreatsLock = new(1, 1);
        private static ILogger _logger;

        /// <summary>
        /// One worker for each enabled scene
        /// </summary>
        public static List<Wvd> WorkerThreats { get; private set; } = new();

        public static async Task Main(string[] args)
        {
            var configuration = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json")
                .AddEnvironmentVariables()
                .AddCommandLine(args)
                .Build();
            await StartAsync(configuration);
            // The loops run in background tasks, so this delay keeps Main from returning.
            await Task.Delay(Timeout.Infinite);
        }

        public static async Task StartAsync(IConfiguration configuration)
        {
            Config.Load(configuration);
            // shared: true lets more than one process write to WorkerEngine.log.
            var serilog = new LoggerConfiguration().MinimumLevel.Information().WriteTo.Console().WriteTo.File("WorkerEngine.log", shared: true).CreateLogger();
            _logger = new SerilogLoggerFactory(serilog, true).CreateLogger("WorkerEngine");
            AuthenticationEngine.Logger = _logger;
            if (!string.IsNullOrEmpty(Config.LogAnalyticsWorkspaceId))
                LogAnalyticsData.Engine = new LogAnalyticsEngine(Config.LogAnalyticsWorkspaceId, Config.LogAnalyticsSharedKey, Config.LogAnalyticsUrl);

            await Repository.InitializeAsync(Config.ConnectionString);
            var mapper = new Mapper(new MapperConfiguration(c => c.CreateMap<Job, JobClass>()));
            await AuthenticationEngine.SceneLoadAsync();
            // This runs after SceneLoadAsync because it reads AuthenticationScenes.
            await WorkerThreatsUpdateAsync();
            // The loop is not awaited. It waits first, so it does not repeat the update just made;
            // for example, a setting of 300 waits 300000 ms. The catch keeps one failed update
            // from ending the loop.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    await Task.Delay(Config.WorkerThreatsRefreshSeconds * 1000);
                    try
                    {
                        await WorkerThreatsUpdateAsync();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Updating the workers raised an error. Try to continue.");
                    }
                }
            });

            await ActionEngine.InitializeAsync(_logger, mapper, configuration);
            await JobEngine.InitializeAsync(_logger, mapper, configuration);
            await MasterJob.InitializeAsync(_logger, mapper, configuration);
            _logger.LogInformation("WorkerEngine started with {Count} scenes", WorkerThreats.Count);
        }

        /// <summary>
        /// Keeps a worker for each loaded scene (a worker tagged RemoveOnNextIteration is rebuilt) and refreshes them
        /// </summary>
        public static async Task WorkerThreatsUpdateAsync()
        {
            await _workerThreatsLock.WaitAsync();
            try
            {
                // A flagged worker is dropped, and so is one whose scene is no longer loaded. A
                // flagged worker's scene then has no worker, so the next step builds a new one.
                var workers = WorkerThreats.Where(n => !n.RemoveOnNextIteration && AuthenticationEngine.AuthenticationScenes.Any(m => m.Id == n.SceneId)).ToList();
                foreach (var scene in AuthenticationEngine.AuthenticationScenes.Where(n => workers.All(m => m.SceneId != n.Id)))
                    workers.Add(new Wvd(scene, _logger));
                // The list is replaced rather than changed in place, so code that is enumerating
                // the old list is not disturbed. The workers then refresh one after another while
                // the lock is held.
                WorkerThreats = workers;
                foreach (var worker in workers)
                    await worker.RefreshAsync();
            }
            finally
            {
                _workerThreatsLock.Release();
            }
        }
    }
}
