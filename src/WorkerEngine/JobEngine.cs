/*
 * Schedules and runs background jobs kept in the database. InitializeAsync must run first: it
 * stores the logger, mapper and configuration, reschedules every stored job and saves its next run
 * time and state, inserts any default job whose id is not stored yet, and then starts a looping
 * task. Each pass of that loop reads the jobs, StartJobs turns due jobs into JobClass instances
 * held in the shared static _activeJobs list and starts them, and UpdateJobs drops finished ones
 * and writes changed properties back. Passes are spaced by Config.JobsEngineReadJobsEachSeconds
 * and keep going after errors until _jobSchedulerStop is set.
 */
using HydraShared;
using HydraShared.Entities;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace WorkerEngine
{
    public static class JobEngine
    {
        private static ILogger _logger;
        private static IConfiguration _config;
        private static Mapper _mapper;
        private static string _connectionString;

        /// <summary>
        /// Entries are matched to database rows by Id, and an Id present here is not started a
        /// second time.
        /// </summary>
        private static List<JobClass> _activeJobs = new List<JobClass>(); // Jobs are removed from the list as soon as they complete (either successfully or unsuccessfully).
        private static Task _jobScheduler; // Holds the jobScheduler task
        /// <summary>
        /// Read only at the top of each loop pass, so the loop ends after the pass and delay
        /// already under way.
        /// </summary>
        private static bool _jobSchedulerStop = false; // Tells the jobScheduler task to stop or keep running

        // Prepare the default jobs. These are used to populate the database with the initial jobs.
        // These jobs should not change their id (which is set manually), as they are used to identify the job in the database.
        #region Default jobs

        private static List<Job> _defaultJobs = new List<Job>()
            {
                new Job
                {
                    // The start times are computed from DateTime.UtcNow when the static list is
                    // first built. This job therefore first runs at 02:00 UTC on the following
                    // day, while the other two use midnight of the current day and are due at
                    // once. InitializeAsync compares this Guid against stored job ids.
                    Id = new Guid("64b5baf6-b0d1-4bc4-aa0e-20a171ec193e"),
                    CreatedFrom = "SYSTEM",
                    Type = JobType.MetricsCleanup,
                    IsEnabled = true,
                    IsContinuously = false,
                    ReScheduleInMinutes = 1440,
                    StartTimeUtc = DateTime.UtcNow.Date.AddDays(1) + new TimeSpan(hours: 2, minutes: 0, seconds: 0),
                    NextRunUtc = DateTime.UtcNow.Date.AddDays(1) + new TimeSpan(hours: 2, minutes: 0, seconds: 0),
                    Description = "Automatic clean-up job. This job remove older data from the database.",
                    State = JobState.Idle,
                    Name = "Database clean-up",
                    Configuration = ""
                },
                new Job
                {
                    Id = new Guid("d8c82fbb-4e5b-4644-84e6-00e6f7a48eaa"),
                    CreatedFrom = "SYSTEM",
                    Type = JobType.LicenseUpdate,
                    IsEnabled = true,
                    IsContinuously = false,
                    ReScheduleInMinutes = 10,
                    StartTimeUtc = DateTime.UtcNow.Date,
                    NextRunUtc = DateTime.UtcNow.Date,
                    Description = "Updates the license from the backend.",
                    State = JobState.Idle,
                    Name = "License update",
                    Configuration = ""
                },
                new Job
                {
                    Id = new Guid("ada70617-b15b-4a1b-8e86-b4fc4b467ff0"),
                    CreatedFrom = "SYSTEM",
                    Type = JobType.AvdCacheQueryPlan,
                    IsEnabled = true,
                    IsContinuously = false,
                    ReScheduleInMinutes = 90,
                    StartTimeUtc = DateTime.UtcNow.Date ,
                    NextRunUtc = DateTime.UtcNow.Date,
                    Description = "Query a host pool statistic to cache the query plan",
                    State = JobState.Idle,
                    Name = "Refresh host pool statistic query plan",
                    Configuration = ""
                },
                // do not change the id of the jobs, as they are used to identify the job in the database
            };

        #endregion

        #region StartJobScheduler
        /// <summary>
        /// Returns once the scheduler task has been started, not when it finishes; the logger and
        /// mapper must be set here before the loop uses them.
        /// </summary>
        public static async Task InitializeAsync(ILogger logger, Mapper mapper, IConfiguration config)
        {
            _logger = logger;
            _config = config;
            _mapper = mapper;

            #region Update next run time for jobs that are already stored in the database

            // Get all jobs from the database
            var jobsFromDb = await Repository.JobsGetAsync(true);

            // A null result means nothing is stored, so the loop below inserts every default job.
            if (jobsFromDb != null)
            {
                foreach (var job in jobsFromDb)
                {
                    // The stored row is mapped to a JobClass so that ReSchedule can compute the
                    // next run from its settings; the result is then copied back onto the entity
                    // before saving.
                    JobClass jobClass = _mapper.Map<Job, JobClass>(job);
                    jobClass.Initialize(_logger);
                    jobClass.ReSchedule();
                    job.NextRunUtc = jobClass.NextRunUtc;
                    job.State = jobClass.State;

                    await Repository.JobsSetOrUpdateAsync(job);
                }
            }


            // Prepare the db if a default job does not exist
            foreach (var defaultJob in _defaultJobs)
            {
                // Add new default jobs to the database
                if (jobsFromDb == null || !jobsFromDb.Exists(n => n.Id == defaultJob.Id))
                {
                    _logger.LogInformation("Adding new default job to configuration: " + defaultJob.Name, defaultJob);
                    await Repository.JobsSetOrUpdateAsync(defaultJob);
                }
            }

            #endregion

            // Create the scheduler task
            _jobScheduler = Task.Run(async () =>
            {
                // Work until the job scheduler task is set to stop
                while (!_jobSchedulerStop)
                {
                    // The try covers the whole pass, so a failing repository call or job update is
                    // logged, and the loop waits and tries again instead of ending the task.
                    try
                    {
                        var jobsFromDb = await Repository.JobsGetAsync(false);
                        // StartJobs runs before UpdateJobs on the same snapshot, so any property a
                        // newly started job changes differs from the values just read and is saved
                        // in this same pass.
                        StartJobs(jobsFromDb);
                        await UpdateJobs(jobsFromDb);

                        // The setting is in seconds; for example 30 gives a 30000 ms wait.
                        await Task.Delay(Config.JobsEngineReadJobsEachSeconds * 1000);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "The logScheduler raised an error. Try to continue.");
                        await Task.Delay(Config.JobsEngineReadJobsEachSeconds * 1000);
                    }
                }

                _logger.LogInformation("The logScheduler stops running");
            });
        }
        
        /// <summary>
        /// Walks the list from the end so that RemoveAt(i) never shifts an entry that has not been
        /// visited yet. A removed job is still compared and saved below, which is how its final
        /// Done, Faulted or Canceled state reaches the database.
        /// </summary>
        private static async Task UpdateJobs(List<Job> jobsFromDb)
        {
            #region    Remove completed jobs from active jobs list.

            // Remove completed jobs from active jobs list.
            for (int i = _activeJobs.Count - 1; i > -1; i--)
            {
                var activeJob = _activeJobs[i];

                // Only the three finished task statuses remove a job; running or waiting tasks
                // stay in the list for a later pass.
                switch (activeJob.JobTask.Status)
                {
                    case TaskStatus.Canceled:
                        // The state is only replaced while it still reads Executing, so any other
                        // state the job set itself is kept. For example, a task that ran to
                        // completion while still marked Executing becomes Done.
                        if (activeJob.State == JobState.Executing)
                        {
                            activeJob.State = JobState.Canceled;
                        }
                        _activeJobs.RemoveAt(i);
                        _logger.LogDebug($"Removing job {activeJob.Name} from active job list (state: {activeJob.State.ToString()})", activeJob);
                        break;
                    case TaskStatus.Faulted:
                        if (activeJob.State == JobState.Executing)
                        {
                            activeJob.State = JobState.Faulted;
                        }
                        _activeJobs.RemoveAt(i);
                        _logger.LogDebug($"Removing job {activeJob.Name} from active job list (state: {activeJob.State.ToString()})", activeJob);
                        break;
                    case TaskStatus.RanToCompletion:
                        if (activeJob.State == JobState.Executing)
                        {
                            activeJob.State = JobState.Done;
                        }
                        _activeJobs.RemoveAt(i);
                        _logger.LogDebug($"Removing job {activeJob.Name} from active job list (state: {activeJob.State.ToString()})", activeJob);
                        break;
                    default:
                        // Ignore all other task statuses
                        break;
                }

                // Update job in database, if it has changed
                var job = jobsFromDb?.FirstOrDefault(n => n.Id == activeJob.Id);
                // If the job is no longer in this pass's database read, nothing is written for it.
                if (job != null)
                {
                    // Any single differing field causes the whole active job to be written back.
                    if (job.State != activeJob.State ||
                        job.IsEnabled != activeJob.IsEnabled || job.IsContinuously != activeJob.IsContinuously ||
                        job.StartTimeUtc != activeJob.StartTimeUtc || job.NextRunUtc != activeJob.NextRunUtc ||
                        job.ReScheduleInMinutes != activeJob.ReScheduleInMinutes || job.Configuration != activeJob.Configuration ||
                        job.Result != activeJob.Result || job.Exception != activeJob.Exception)
                    {
                        _logger.LogDebug("Updating job properties for job " + activeJob.Name, activeJob);
                        await Repository.JobsSetOrUpdateAsync(activeJob);
                    }
                }
            }
            #endregion

        }

        /// <summary>
        /// A job starts only when it is not already active, is enabled, is not Canceled, and is
        /// due. For example, with NextRunUtc at 02:00 a pass at 02:00:10 starts it, while a pass at
        /// 01:59 skips it.
        /// </summary>
        private static void StartJobs(List<Job> jobsFromDb)
        {
            // Add new jobs to the active jobs list
            if (jobsFromDb != null)
            {
                _logger.LogTrace($"Checking for new jobs. Current count of stored jobs: {jobsFromDb.Count}");
                foreach (var job in jobsFromDb)
                {
                    // Do not add jobs that are already in the active jobs list or canceled
                    if (!_activeJobs.Exists(n => n.Id == job.Id) && job.IsEnabled && DateTime.UtcNow >= job.NextRunUtc && job.State != JobState.Canceled)
                    {
                        _logger.LogInformation("Starting job " + job.Name, job);

                        // Add new job to the active jobs list                    
                        JobClass jobClass = _mapper.Map<Job, JobClass>(job);
                        jobClass.Initialize(_logger);
                        // Keeping the instance in the list is what stops later passes from
                        // starting the same Id again while it runs.
                        _activeJobs.Add(jobClass);
                        jobClass.StartJob();
                    }
                }
            }
        }
        #endregion
    }
}
