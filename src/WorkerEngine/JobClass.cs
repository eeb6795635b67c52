/*
 * Runs a scheduled maintenance job in the background and picks its work by comparing the job's Id
 * with three fixed ids; any other job is disabled. Initialize must be called first to supply the
 * logger. StartJob then launches a task that marks the job Running, saves it, does the matching
 * work, and sets the outcome state and Result. After that, ReSchedule computes the next run and
 * the job is saved again. Exceptions are caught inside the task, recorded as Failed with the stack
 * trace, and the job is still rescheduled and saved through SaveAsync.
 */
using HydraShared;
using HydraShared.Entities;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Newtonsoft.Json;
using System.Dynamic;

namespace WorkerEngine
{
    public class JobClass : Job
    {
        #region Private Properties

        private ILogger _logger;
        /// <summary>
        /// Holds the task from the latest StartJob call and stays null until StartJob runs.
        /// </summary>
        private Task _jobTask;
        private object[] _lIds;

        #endregion Private Properties

        #region Public Properties

        public Task JobTask
        {
            get
            {
                return _jobTask;
            }
        }

        #endregion

        #region Public Methods

        public bool StartJob()
        {
            // StartJob returns true as soon as the task is queued and does not wait for it, so
            // callers who need the outcome await JobTask.
            _jobTask = Task.Run(async () =>
              {
                  try
                  {
                      State = JobState.Running;
                      Exception = "";
                      Result = "";
                      Correlation correlation = new() { Id = CorrelationId, ParentId = CorrelationParentId };
                      _logger.LogInformation($"Starting job {Name}");

                      // Saving here stores the Running state and the cleared Result before the
                      // long-running work begins.
                      await SaveAsync();

                      if (Id == Guid.Parse("64b5baf6-b0d1-4bc4-aa0e-20a171ec193e"))
                      {
                          // Each cleanup call removes records older than its cutoff: 96 hours is
                          // four days, 720 is thirty days, 336 is fourteen days and 1440 is sixty
                          // days.
                          bool logsResult = await Repository.LogsDeleteOldDataAsync(DateTime.UtcNow.AddHours(-96));
                          bool statisticResult = true;
                          await Repository.LocalHostPoolStatisticDetailsDeleteOldDataAsync();
                          // Only this call's result feeds statisticResult; the result of the local
                          // details cleanup above is not kept.
                          statisticResult = await Repository.HostPoolStatisticDeleteOldDataAsync(DateTime.UtcNow.AddHours(-36));
                          bool removeOldHostPoolConfiguration = await Repository.HostPoolsDeleteOldDataAsync(DateTime.UtcNow.AddHours(-720));
                          bool removeOldSessionHosts = await Repository.SessionHostsEntityDeleteOldDataAsync(DateTime.UtcNow.AddHours(-336));
                          bool removeOldUserSessions = await Repository.UserSessionsEntityDeleteOldDataAsync(DateTime.UtcNow.AddHours(-48));
                          bool removeOldActions = await Repository.ActionsDeleteOldDataAsync(DateTime.UtcNow.AddHours(-1440));
                          bool removeOldNotification = await Repository.SystemNotificationsDeleteOldDataAsync(DateTime.UtcNow.AddHours(-72));

                          // A single false flag makes the run report failure and list every flag
                          // in Result, but State is set to Pending either way.
                          if (logsResult && statisticResult && removeOldHostPoolConfiguration && removeOldSessionHosts && removeOldUserSessions && removeOldActions && removeOldNotification)
                          {
                              Result = $"Successful finished at {DateTime.UtcNow} UTC";
                          }
                          else
                          {
                              Result = $"Failed at {DateTime.UtcNow} UTC. CleanUp log files: {logsResult}, statistic: {statisticResult}, host pools: {removeOldHostPoolConfiguration}, actions: {removeOldActions}, user sessions: {removeOldUserSessions}, session hosts: {removeOldSessionHosts}, notifications: {removeOldNotification}";
                          }

                          State = JobState.Pending;
                      }

                      else if (Id == Guid.Parse("d8c82fbb-4e5b-4644-84e6-00e6f7a48eaa"))
                      {
                          // The distinct user count is both posted as usage data and passed to the
                          // license update below.
                          int concurrentUser = await Repository.UserSessionsEntityDistinctUserCountAsync(correlation);
                          dynamic usage = new ExpandoObject();
                          usage.SceneName = "All";
                          usage.CCU = concurrentUser;
                          // The post is not awaited, and it is skipped when Engine is null.
                          HydraShared.LogAnalyticsData.Engine?.PostDataAsync("ConcurrentUserUsage", JsonConvert.SerializeObject(usage));

                          // Delay
                          int delayInSec = new Random().Next(0, 301);
                          // Next(0, 301) yields 0 to 300 seconds, so this wait lasts up to five
                          // minutes.
                          await Task.Delay(delayInSec * 1000);

                          await HydraLicense.UpdateLicenseAsync(concurrentUser, true);
                          State = JobState.Pending;
                      }
                      else if (Id == Guid.Parse("ada70617-b15b-4a1b-8e86-b4fc4b467ff0"))
                      {
                          // The 720 statistic fetch runs only when statistic data is not kept
                          // locally.
                          if (!Config.HostPoolStatisticDataLocal)
                          {
                              await Repository.HostPoolStatisticsGetWithoutKeyAsync(720);
                          }
                          State = JobState.Pending;
                      }
                      else
                      {
                          // Unknown job ids end up Disabled, so ReSchedule sets NextRunUtc to
                          // DateTime.MaxValue for them.
                          State = JobState.Disabled;
                      }

                      _logger.LogInformation($"Job {Name} ended with state {State}", job: this);
                      ReSchedule();
                      await SaveAsync();
                  }
                  catch (Exception e)
                  {
                      _logger.LogError(e, $"Job {Name} failed due an exception", job: this);
                      State = JobState.Failed;
                      // Exception stores only the stack trace, while the message goes into Result.
                      Exception = e.StackTrace;
                      Result = $"Failed at {DateTime.UtcNow} UTC - Error message: {e.Message}";
                      ReSchedule();
                      await SaveAsync();
                  }
              });

            return true;
        }

        public void ReSchedule()
        {
            // A Failed job with a positive interval goes back to Pending, while a Disabled job or
            // a zero interval leaves the job unscheduled.
            if (ReScheduleInMinutes > 0 && State != JobState.Running && State != JobState.Disabled)
            {
                // Calculate next run according to the ReScheduleInMinutes
                DateTime now = DateTime.UtcNow;
                // The next run lands on the interval grid counted from StartTimeUtc. With a
                // 60-minute interval, a 10:00 start and now at 12:20, elapsed 140 % 60 = 20, so 40
                // minutes are added and the next run is 13:00.
                NextRunUtc = now.AddMinutes(ReScheduleInMinutes - ((now - StartTimeUtc).TotalMinutes % ReScheduleInMinutes));
                State = JobState.Pending;
                _logger.LogInformation($"Job {Name} re-scheduled. Next start at {NextRunUtc}", job: this);
            }
            else
            {
                NextRunUtc = DateTime.MaxValue;
            }
        }

        public async Task SaveAsync()
        {
            await Repository.JobsSetOrUpdateAsync(this, true);
        }

        /// <summary>
        /// Must run before StartJob, since the job task logs through _logger.
        /// </summary>
        public void Initialize(ILogger logger)
        {
            _logger = logger;
            _lIds = [Scene, CorrelationId, Guid.Empty];
        }

        #endregion
    }
}
