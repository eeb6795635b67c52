/*
 * Exercises the engine end to end through its database. Automations are submitted as store and
 * delete actions, and the next run time the engine computes is read back. The schedule calculator
 * is checked against fixed cases. The job engine's default, unknown and cleanup jobs are observed
 * while the engine runs. All tests share the Engine fixture, so they work on one database and one
 * running engine, and each test uses its own resource ids or markers to find its rows among those
 * of other tests.
 */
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
    /// Automations stored by actions, their schedules, and the JobEngine's jobs
    /// </summary>
    [Collection("Engine")]
    public class AutomationAndJobTests
    {
        /// <summary>
        /// Shared fixture. Its RunAsync waits until the engine has finished each action, so the
        /// assertions after StoreAsync see the final state.
        /// </summary>
        private readonly Engine _engine;

        public AutomationAndJobTests(Engine engine)
        {
            _engine = engine;
        }

        /// <summary>
        /// Wraps an automation as the JSON Configuration of an action. The same helper serves
        /// deletes when a different action type is passed, because the delete action also carries a
        /// serialized AzResourceAutomation.
        /// </summary>
        private Task<Action> StoreAsync(AzResourceAutomation automation, ActionType type = ActionType.AzResourceAutomationStoreConfiguration)
        {
            return _engine.RunAsync(new Action { Type = type, Configuration = JsonConvert.SerializeObject(automation) });
        }

        [Fact]
        public async Task ImagingAutomationGetsItsNextRunAndIsDeleted()
        {
            // The window runs from 30 days back to 60 days ahead of now, so the next run depends
            // only on the two weekdays and the 06:00 start time.
            var schedule = new AzResourceAutomationSchedule
            {
                Enabled = true, DateStart = DateTime.UtcNow.AddDays(-30), DateEnd = DateTime.UtcNow.AddDays(60), TimeFrom = new TimeSpan(6, 0, 0),
                Weekdays = new AzResourceAutomationWeekdays { We = true, Fr = true }
            };
            // The schedule sits inside the type-specific ConfigurationJson, so the engine has to
            // parse that JSON to find it. NextRunUtc is left unset here and is expected to be
            // filled in on save.
            var automation = new AzResourceAutomation
            {
                Scene = Engine.SceneId, Type = AzResourceAutomationType.TemplateSpecsImageCreation, ResourceId = "/vm/template",
                ConfigurationJson = JsonConvert.SerializeObject(new AzResourceAutomationVmImageCreation { TemplateSchedule = schedule })
            };
            var stored = await StoreAsync(automation);
            Assert.Equal((ActionState.Done, "Configuration saved"), (stored.State, stored.Result));

            // Recomputes the expected value independently: take today and the next seven days at
            // 06:00 UTC, and keep the first that is still in the future and falls on a Wednesday
            // or Friday. Eight candidates cover a full week even when today's 06:00 has passed;
            // for example, on a Friday after 06:00 the first match is the following Wednesday.
            var expected = Enumerable.Range(0, 8).Select(n => DateTime.UtcNow.Date.AddDays(n).AddHours(6))
                .First(n => n > DateTime.UtcNow && (n.DayOfWeek == DayOfWeek.Wednesday || n.DayOfWeek == DayOfWeek.Friday));
            // Single() also proves that the store created exactly one row for this resource id.
            var saved = (await Repository.AzResourceAutomationsGetAsync(resourceId: "/vm/template")).Single();
            Assert.Equal(expected, saved.NextRunUtc);

            // Disabling the schedule and saving with the stored Id changes the existing row. The
            // engine then sets NextRunUtc to DateTime.MinValue instead of a future time.
            schedule.Enabled = false;
            automation.Id = saved.Id;
            automation.ConfigurationJson = JsonConvert.SerializeObject(new AzResourceAutomationVmImageCreation { TemplateSchedule = schedule });
            await StoreAsync(automation);
            Assert.Equal(DateTime.MinValue, (await Repository.AzResourceAutomationsGetAsync(resourceId: "/vm/template")).Single().NextRunUtc);

            // A delete whose Type differs from the stored automation's type is refused with the
            // same error text as a failed save. The delete is then repeated with the stored type.
            var wrongType = await StoreAsync(new AzResourceAutomation { Id = saved.Id, Type = AzResourceAutomationType.AutoadaptFileShare }, ActionType.AzResourceAutomationDelete);
            Assert.Equal((ActionState.Error, "Configuration couldn't saved. Check the configuration and try again"), (wrongType.State, wrongType.Result));
            var deleted = await StoreAsync(new AzResourceAutomation { Id = saved.Id, Type = saved.Type }, ActionType.AzResourceAutomationDelete);
            Assert.Equal(ActionState.Done, deleted.State);
            // Empty, rather than a check of NextRunUtc, confirms that the row is removed and not
            // merely disabled.
            Assert.Empty(await Repository.AzResourceAutomationsGetAsync(resourceId: "/vm/template"));
        }

        [Fact]
        public async Task OtherAutomationIsSavedAsItIsOrRefused()
        {
            // NextRunUtc lies far in the future and ConfigurationJson is an empty object, so any
            // recalculation by the engine would show up as a different value on read-back.
            var share = new AzResourceAutomation { Scene = Engine.SceneId, Type = AzResourceAutomationType.AutoadaptFileShare, ResourceId = "/share/as-it-is", NextRunUtc = new DateTime(2030, 1, 1), ConfigurationJson = "{}" };
            Assert.Equal(ActionState.Done, (await StoreAsync(share)).State);
            Assert.Equal(new DateTime(2030, 1, 1), (await Repository.AzResourceAutomationsGetAsync(resourceId: "/share/as-it-is")).Single().NextRunUtc);

            // Same type, but with no ResourceId and no ConfigurationJson. The engine answers with
            // an Error state and the shared failure text rather than an exception.
            var refused = await StoreAsync(new AzResourceAutomation { Scene = Engine.SceneId, Type = AzResourceAutomationType.AutoadaptFileShare });
            Assert.Equal((ActionState.Error, "Configuration couldn't saved. Check the configuration and try again"), (refused.State, refused.Result));
        }

        /// <summary>
        /// Parameters: the expected result, or null for no run; the weekday as a DayOfWeek number
        /// (1 is Monday, 4 is Thursday); the time of day; the window start; an optional window end;
        /// the week-of-month selector; and the week interval. Cases with 0 in both selectors act as
        /// a plain weekly schedule.
        /// </summary>
        [Theory]
        [InlineData("2026-12-14 06:00", 1, "06:00", "2026-01-01", null, 0, 0)]          // next Monday
        [InlineData("2026-12-10 18:00", 4, "18:00", "2026-01-01", null, 0, 0)]          // today, later
        [InlineData("2026-12-17 06:00", 4, "06:00", "2026-01-01", null, 0, 0)]          // today's time has passed
        [InlineData("2027-01-11 06:00", 1, "06:00", "2027-01-10", null, 0, 0)]          // not before the start
        [InlineData(null, 1, "06:00", "2026-01-01", "2026-12-12", 0, 0)]                // not after the end
        [InlineData("2026-12-21 06:00", 1, "06:00", "2026-12-07", null, 0, 2)]          // every second week from the start
        [InlineData("2027-01-04 06:00", 1, "06:00", "2026-01-01", null, 1, 0)]          // the first Monday of a month
        [InlineData("2026-12-28 06:00", 1, "06:00", "2026-01-01", null, 5, 0)]          // the last Monday of a month
        public void ScheduleNextRunTimeRules(string expected, int day, string time, string start, string end, int repeatMonth, int repeatWeek)
        {
            // The reference moment is fixed at a Thursday noon, so results do not depend on the
            // clock. A missing end is passed as DateTime.MinValue, and DateTime.MinValue is also
            // the result when no run fits, as in the case whose end falls before the next Monday.
            var next = Tools.Time.ScheduleNextRunTime(new DateTime(2026, 12, 10, 12, 0, 0), DateTime.Parse(start), end == null ? DateTime.MinValue : DateTime.Parse(end),
                (DayOfWeek)day, repeatMonth, repeatWeek, TimeSpan.Parse(time));
            Assert.Equal(expected == null ? DateTime.MinValue : DateTime.Parse(expected), next);
        }

        [Fact]
        public async Task DefaultJobsAreStoredOnceAndRun()
        {
            // After start, three jobs are either marked as created by SYSTEM or are the cleanup
            // job that the fixture stored before the engine started.
            var jobs = await Repository.JobsGetAsync(true);
            Assert.Equal(3, jobs.Count(n => n.CreatedFrom == "SYSTEM" || n.Id == Engine.CleanupJobId));
            // The fixture's description survives, so start-up seeding did not overwrite an
            // existing job that has the same Id.
            Assert.Equal("Stored by a previous run", jobs.Single(n => n.Id == Engine.CleanupJobId).Description);

            // Waits until the query-plan job has run: it is back to Pending with a next run in the
            // future. The empty Result is checked next.
            var statistic = await Engine.WaitForAsync(async () => (await Repository.JobsGetAsync(true)).Single(n => n.Type == JobType.AvdCacheQueryPlan),
                n => n.State == JobState.Pending && n.NextRunUtc > DateTime.UtcNow);
            Assert.Equal((JobState.Pending, ""), (statistic.State, statistic.Result));

            // A job with only a name, no type, and due now. The engine is expected to switch it to
            // Disabled rather than leave it due.
            var unknown = new Job { Id = Guid.NewGuid(), Name = "Unknown", IsEnabled = true, NextRunUtc = DateTime.UtcNow };
            await Repository.JobsSetOrUpdateAsync(unknown);
            Assert.Equal(JobState.Disabled, (await Engine.WaitForAsync(async () => (await Repository.JobsGetAsync(true)).Single(n => n.Id == unknown.Id), n => n.State == JobState.Disabled)).State);
        }

        [Fact]
        public async Task CleanupJobDeletesOnlyOldRows()
        {
            // Each table gets one row 100 days old and one current row, and only the old row
            // should disappear.
            var old = DateTime.UtcNow.AddDays(-100);
            var now = DateTime.UtcNow;
            await using (var db = new HydraDbContext())
            {
                foreach (var time in new[] { old, now })
                {
                    db.Logs.Add(new Log { TimeStampUtc = time, Message = "cleanup" });
                    db.HostPoolStatistics.Add(new HostPoolStatistic { TimeStampUtc = time });
                    db.HostPools.Add(new HostPoolEntity { LastSeenUtc = time, ResourceId = "cleanup" });
                    db.SessionHosts.Add(new SessionHostEntity { LastSeenUtc = time, ResourceId = "cleanup" });
                    db.UserSessions.Add(new UserSessionEntity { LastSeenUtc = time, ResourceId = "cleanup" });
                    db.Actions.Add(new Action { CreatedUtc = time, State = ActionState.Done, CreatedFrom = "cleanup" });
                    db.SystemNotifications.Add(new SystemNotification { ValidToUtc = time, Message = "cleanup" });
                }
                // This table gets only a current row, yet its expected count afterwards is 0, so
                // the cleanup empties it regardless of age.
                db.LocalHostPoolStatisticDetails.Add(new LocalHostPoolStatisticDetail { TimeStampUtc = now });
                await db.SaveChangesAsync();
                // Makes the cleanup job due now by updating the database directly. The fixture
                // sets the job engine to read jobs every second.
                await db.Jobs.Where(n => n.Id == Engine.CleanupJobId).ExecuteUpdateAsync(n => n.SetProperty(m => m.NextRunUtc, DateTime.UtcNow));
            }

            // Completion is recognised by the Result text prefix, because the state returns to
            // Pending after a run.
            var job = await Engine.WaitForAsync(async () => (await Repository.JobsGetAsync(true)).Single(n => n.Id == Engine.CleanupJobId), n => n.Result?.StartsWith("Successful finished at") == true);
            // The fixture stored this job with ReScheduleInMinutes 1440, so the next run falls
            // within one day.
            Assert.True(job.NextRunUtc > DateTime.UtcNow && job.NextRunUtc <= DateTime.UtcNow.AddDays(1));
            Assert.Equal(JobState.Pending, job.State);
            await using (var db = new HydraDbContext())
            {
                // Counts are listed in table order. HostPoolStatistics and
                // LocalHostPoolStatisticDetails are counted as whole tables, without a marker.
                Assert.Equal(new[] { 1, 1, 1, 1, 1, 1, 1, 0 }, new[]
                {
                    db.Logs.Count(n => n.Message == "cleanup"), db.HostPoolStatistics.Count(), db.HostPools.Count(n => n.ResourceId == "cleanup"),
                    db.SessionHosts.Count(n => n.ResourceId == "cleanup"), db.UserSessions.Count(n => n.ResourceId == "cleanup"),
                    db.Actions.Count(n => n.CreatedFrom == "cleanup"), db.SystemNotifications.Count(n => n.Message == "cleanup"), db.LocalHostPoolStatisticDetails.Count()
                });
                // The surviving log row is the current one, not the one that is 100 days old.
                Assert.True(db.Logs.Single(n => n.Message == "cleanup").TimeStampUtc > old.AddDays(1));
            }
        }
    }
}
