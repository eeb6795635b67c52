/*
 * Keeps the engine's persistent state in PostgreSQL through HydraDbContext: actions, jobs, scenes
 * and access, host pool, session host and user session records, statistics, logs, automations,
 * notifications, system states and scripts. Every method opens and disposes its own context, so no
 * entity stays tracked between calls, and read results are detached copies. InitializeAsync has to
 * run first because it sets the static connection string. Writes follow three patterns: look up
 * which keys exist and then Update or Add; copy values into a tracked row; or delete set-wise in
 * the database. Methods using SaveAsync report a failed save as false, while the others let
 * exceptions pass.
 */
using HydraShared.DB;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace HydraShared.Entities
{
    /// <summary>
    /// Database access of the engine. Each call works with its own context.
    /// </summary>
    public static class Repository
    {
        /// <summary>
        /// Use the database of the connection string and create its schema where it is missing
        /// </summary>
        public static async Task InitializeAsync(string connectionString)
        {
            HydraDbContext.ConnectionString = connectionString;
            await using var db = new HydraDbContext();
            // EnsureCreatedAsync creates the database and its tables only when they are missing;
            // an existing schema is neither changed nor migrated.
            await db.Database.EnsureCreatedAsync();
        }

        #region Actions

        public static async Task<Action> ActionGetAsync(Guid id)
        {
            await using var db = new HydraDbContext();
            // Null when no action has the id; AsNoTracking because the context is disposed right
            // after.
            return await db.Actions.AsNoTracking().FirstOrDefaultAsync(n => n.Id == id);
        }

        public static async Task<List<Action>> ActionsGetAsync(ActionState state, int count)
        {
            await using var db = new HydraDbContext();
            // Oldest actions first by CreatedUtc, at most count of them; a count of 0 gives an
            // empty list.
            return await db.Actions.AsNoTracking().Where(n => n.State == state).OrderBy(n => n.CreatedUtc).Take(count).ToListAsync();
        }

        public static async Task<List<Action>> ActionsGetAsync(List<Guid> ids)
        {
            await using var db = new HydraDbContext();
            // Ids that are not found are left out, so the list may be shorter than ids.
            return await db.Actions.AsNoTracking().Where(n => ids.Contains(n.Id)).ToListAsync();
        }

        /// <summary>
        /// The actions of a type for a resource that are waiting or running
        /// </summary>
        public static async Task<List<Action>> ActionsRunningWaitingGetAsync(Guid scene, ActionType type, string resourceId)
        {
            await using var db = new HydraDbContext();
            // Open, Inprogress and Canceling count as unfinished, the same set WaitForAction waits
            // on.
            return await db.Actions.AsNoTracking().Where(n => n.Scene == scene && n.Type == type && n.ResourceId == resourceId &&
                (n.State == ActionState.Open || n.State == ActionState.Inprogress || n.State == ActionState.Canceling)).ToListAsync();
        }

        /// <summary>
        /// Stores the action; a new one gets its id here
        /// </summary>
        public static async Task ActionSetOrUpdateAsync(Action action)
        {
            await ActionsSetOrUpdateAsync(new List<Action> { action });
        }

        public static async Task ActionsSetOrUpdateAsync(List<Action> actions)
        {
            await using var db = new HydraDbContext();
            var ids = actions.Select(n => n.Id).ToList();
            // One query finds which of the ids are already stored, so each action is updated or
            // inserted without a round trip of its own.
            var known = await db.Actions.Where(n => ids.Contains(n.Id)).Select(n => n.Id).ToListAsync();
            foreach (var action in actions)
            {
                if (known.Contains(action.Id))
                {
                    // Update marks every property of the detached action as modified, so the
                    // caller's values overwrite the whole row.
                    db.Actions.Update(action);
                }
                else
                {
                    // CreatedUtc is set only on insert; it orders ActionsGetAsync and decides what
                    // ActionsDeleteOldDataAsync removes.
                    action.CreatedUtc = DateTime.UtcNow;
                    db.Actions.Add(action);
                }
            }
            // All inserts and updates go to the database in one SaveChangesAsync, and an exception
            // from it reaches the caller.
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Waits until the ActionEngine has finished the action
        /// </summary>
        public static async Task<Action> WaitForAction(Action action)
        {
            // Polls once a second with no timeout. The loop ends only when the action leaves Open,
            // Inprogress and Canceling, or when it is no longer found, in which case null is
            // returned.
            while (true)
            {
                var current = await ActionGetAsync(action.Id);
                if (current == null || (current.State != ActionState.Open && current.State != ActionState.Inprogress && current.State != ActionState.Canceling))
                    return current;
                await Task.Delay(1000);
            }
        }

        public static async Task<bool> ActionsDeleteOldDataAsync(DateTime olderThanUtc)
        {
            await using var db = new HydraDbContext();
            // ExecuteDeleteAsync sends one DELETE to the database without loading the rows. The
            // method returns true whenever no exception occurs, also when nothing matched; the
            // other DeleteOldData methods work the same way.
            await db.Actions.Where(n => n.CreatedUtc < olderThanUtc).ExecuteDeleteAsync();
            return true;
        }

        #endregion

        #region Jobs

        public static async Task<List<Job>> JobsGetAsync(bool includeDisabled)
        {
            await using var db = new HydraDbContext();
            // includeDisabled true returns every job, false only the enabled ones.
            return await db.Jobs.AsNoTracking().Where(n => includeDisabled || n.IsEnabled).ToListAsync();
        }

        /// <summary>
        /// Stores a job. A running job stores only its run time values, so a concurrent change of its definition stays.
        /// </summary>
        public static async Task JobsSetOrUpdateAsync(Job job, bool onlyRunTimeValues = false)
        {
            await using var db = new HydraDbContext();
            // Loaded with tracking, so the save writes only the columns whose values really
            // change.
            var stored = await db.Jobs.FirstOrDefaultAsync(n => n.Id == job.Id);
            if (stored == null)
            {
                stored = new Job();
                db.Jobs.Add(stored);
                // A job not yet stored always gets its full definition, even when only run time
                // values were asked for.
                onlyRunTimeValues = false;
            }

            if (onlyRunTimeValues)
            {
                stored.State = job.State;
                stored.Result = job.Result;
                stored.Exception = job.Exception;
                stored.NextRunUtc = job.NextRunUtc;
            }
            else
            {
                // SetValues copies the job's values, Id included, into the tracked row; for a new
                // job this gives the empty Job its key and data.
                db.Entry(stored).CurrentValues.SetValues(job);
            }
            await db.SaveChangesAsync();
        }

        #endregion

        #region Scenes and access

        public static async Task<List<Scene>> ScenesGetAsync(bool includeDisabled)
        {
            await using var db = new HydraDbContext();
            return await db.Scenes.AsNoTracking().Where(n => includeDisabled || n.Enabled).ToListAsync();
        }

        /// <summary>
        /// Stores the scenes; with removeOthers the scenes not in the list are deleted
        /// </summary>
        public static async Task<bool> ScenesSetAllAsync(List<Scene> scenes, bool removeOthers)
        {
            await using var db = new HydraDbContext();
            var ids = scenes.Select(n => n.Id).ToList();
            if (removeOthers)
                db.Scenes.RemoveRange(db.Scenes.Where(n => !ids.Contains(n.Id)));
            // Removals, updates and inserts are saved together in one SaveAsync, so on a
            // DbUpdateException none of them is kept and false is returned.
            var known = await db.Scenes.Where(n => ids.Contains(n.Id)).Select(n => n.Id).ToListAsync();
            foreach (var scene in scenes)
            {
                if (known.Contains(scene.Id))
                    db.Scenes.Update(scene);
                else
                    db.Scenes.Add(scene);
            }
            return await SaveAsync(db);
        }

        /// <summary>
        /// Replaces all role-based accesses with the list
        /// </summary>
        public static async Task<bool> RoleBasedAccessSetAllAsync(List<RoleBasedAccess> rbacs)
        {
            await using var db = new HydraDbContext();
            // All stored rows are loaded and marked for removal, then the new list is added. Both
            // go in one save, so a failed save keeps the old rows, and an empty list clears the
            // table.
            db.RoleBasedAccesses.RemoveRange(db.RoleBasedAccesses);
            db.RoleBasedAccesses.AddRange(rbacs);
            return await SaveAsync(db);
        }

        public static async Task LocalSpReminderAddAsync(string createdFrom)
        {
            await using var db = new HydraDbContext();
            // Every call adds a new row; nothing is merged with earlier reminders.
            db.LocalSpReminders.Add(new LocalSpReminder { CreatedFrom = createdFrom, CreatedUtc = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Gives the application's database role a new password and uses it from now on
        /// </summary>
        /// <returns>null, or the error</returns>
        public static async Task<string> EstablishSqlPassword()
        {
            try
            {
                var builder = new NpgsqlConnectionStringBuilder(HydraDbContext.ConnectionString);
                // 24 random bytes give a 32-character Base64 password, and Base64 has no single
                // quote, so it can stand inside the quoted SQL literal.
                var password = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
                await using var db = new HydraDbContext();
                // The role is changed first, using the current password. Only if that succeeds is
                // the connection string switched, so a failure keeps the old, still valid password
                // and returns the exception message.
                await db.Database.ExecuteSqlRawAsync($"ALTER ROLE \"{builder.Username}\" PASSWORD '{password}'");
                builder.Password = password;
                HydraDbContext.ConnectionString = builder.ConnectionString;
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        #endregion

        #region Host pools, session hosts and user sessions

        public static async Task<HostPoolEntity> HostPoolEntityGetAsync(Guid id)
        {
            await using var db = new HydraDbContext();
            return await db.HostPools.AsNoTracking().FirstOrDefaultAsync(n => n.Id == id);
        }

        public static async Task<SessionHostEntity> SessionHostEntityGetAsync(Guid id, Correlation correlation)
        {
            await using var db = new HydraDbContext();
            return await db.SessionHosts.AsNoTracking().FirstOrDefaultAsync(n => n.Id == id);
        }

        public static async Task<SessionHostEntity> SessionHostEntityGetByVmResourceIdAsync(Guid scene, string vmResourceId)
        {
            await using var db = new HydraDbContext();
            // ToLower on both sides makes the resource id match regardless of case.
            return await db.SessionHosts.AsNoTracking().FirstOrDefaultAsync(n => n.Scene == scene && n.VmResourceId.ToLower() == vmResourceId.ToLower());
        }

        public static async Task<UserSessionEntity> UserSessionEntityGetAsync(Guid id, Correlation correlation)
        {
            await using var db = new HydraDbContext();
            return await db.UserSessions.AsNoTracking().FirstOrDefaultAsync(n => n.Id == id);
        }

        public static async Task<int> UserSessionsEntityDistinctUserCountAsync(Correlation correlation)
        {
            await using var db = new HydraDbContext();
            // Counts users, not sessions: UPNs are lowered before Distinct, so UPNs that differ
            // only in case count once.
            return await db.UserSessions.Select(n => n.Upn.ToLower()).Distinct().CountAsync();
        }

        public static async Task<bool> HostPoolsDeleteOldDataAsync(DateTime olderThanUtc)
        {
            await using var db = new HydraDbContext();
            // Host pools whose LastSeenUtc lies before the cut-off, that is records not refreshed
            // since then, are removed; session hosts and user sessions below follow the same rule.
            await db.HostPools.Where(n => n.LastSeenUtc < olderThanUtc).ExecuteDeleteAsync();
            return true;
        }

        public static async Task<bool> SessionHostsEntityDeleteOldDataAsync(DateTime olderThanUtc)
        {
            await using var db = new HydraDbContext();
            await db.SessionHosts.Where(n => n.LastSeenUtc < olderThanUtc).ExecuteDeleteAsync();
            return true;
        }

        public static async Task<bool> UserSessionsEntityDeleteOldDataAsync(DateTime olderThanUtc)
        {
            await using var db = new HydraDbContext();
            await db.UserSessions.Where(n => n.LastSeenUtc < olderThanUtc).ExecuteDeleteAsync();
            return true;
        }

        #endregion

        #region Statistics and logs

        /// <summary>
        /// Queries the statistic of all host pools of the last minutes (keeps the database's query plan warm)
        /// </summary>
        public static async Task HostPoolStatisticsGetWithoutKeyAsync(int minutes)
        {
            await using var db = new HydraDbContext();
            // The window comes from the application's clock, not the database's, and the rows read
            // are discarded.
            var since = DateTime.UtcNow.AddMinutes(-minutes);
            await db.HostPoolStatistics.AsNoTracking().Where(n => n.TimeStampUtc > since).OrderBy(n => n.TimeStampUtc).ToListAsync();
        }

        public static async Task<bool> HostPoolStatisticDeleteOldDataAsync(DateTime olderThanUtc)
        {
            await using var db = new HydraDbContext();
            await db.HostPoolStatistics.Where(n => n.TimeStampUtc < olderThanUtc).ExecuteDeleteAsync();
            return true;
        }

        /// <summary>
        /// The statistic details are kept until the next clean-up only
        /// </summary>
        public static async Task LocalHostPoolStatisticDetailsDeleteOldDataAsync()
        {
            await using var db = new HydraDbContext();
            // Deletes every row, whatever its age.
            await db.LocalHostPoolStatisticDetails.ExecuteDeleteAsync();
        }

        public static async Task<bool> LogsDeleteOldDataAsync(DateTime olderThanUtc)
        {
            await using var db = new HydraDbContext();
            await db.Logs.Where(n => n.TimeStampUtc < olderThanUtc).ExecuteDeleteAsync();
            return true;
        }

        #endregion

        #region Automations, notifications, system state, scripts

        public static async Task<List<AzResourceAutomation>> AzResourceAutomationsGetAsync(Guid scene = default, AzResourceAutomationType? type = null, string resourceId = null, bool onlyDue = false, bool onlyLastRunFailed = false)
        {
            await using var db = new HydraDbContext();
            var now = DateTime.UtcNow;
            // Each filter is off at its default: Guid.Empty scene, null type or resource id, false
            // flags. With no arguments, all automations are returned. onlyDue keeps NextRunUtc
            // strictly before now.
            return await db.AzResourceAutomations.AsNoTracking().Where(n =>
                (scene == Guid.Empty || n.Scene == scene) &&
                (type == null || n.Type == type) &&
                (resourceId == null || n.ResourceId == resourceId) &&
                (!onlyDue || n.NextRunUtc < now) &&
                (!onlyLastRunFailed || !n.LastRunOk)).ToListAsync();
        }

        /// <summary>
        /// Stores an automation by its id; several automations may exist for one resource
        /// </summary>
        public static async Task<bool> AzResourceAutomationMultipleSetOrUpdateAsync(AzResourceAutomation automation)
        {
            await using var db = new HydraDbContext();
            // An empty id is always inserted. A non-empty id is updated only if a row with it
            // exists; otherwise it is inserted with that id.
            if (automation.Id != Guid.Empty && await db.AzResourceAutomations.AnyAsync(n => n.Id == automation.Id))
                db.AzResourceAutomations.Update(automation);
            else
                db.AzResourceAutomations.Add(automation);
            return await SaveAsync(db);
        }

        /// <summary>
        /// Stores the one automation of its type for a resource
        /// </summary>
        public static async Task<bool> AzResourceAutomationSetOrUpdateAsync(AzResourceAutomation automation)
        {
            await using var db = new HydraDbContext();
            // Matches by id or by the triple of scene, type and resource; with several matches the
            // chosen row is not ordered. AsNoTracking matters, because a tracked stored row with
            // the same key would make the Update below throw.
            var stored = await db.AzResourceAutomations.AsNoTracking().FirstOrDefaultAsync(n => n.Id == automation.Id ||
                (n.Scene == automation.Scene && n.Type == automation.Type && n.ResourceId == automation.ResourceId));
            if (stored != null)
            {
                // Taking the stored id makes the update overwrite that row instead of adding a
                // second automation of the type for the resource.
                automation.Id = stored.Id;
                db.AzResourceAutomations.Update(automation);
            }
            else
            {
                db.AzResourceAutomations.Add(automation);
            }
            return await SaveAsync(db);
        }

        public static async Task<bool> AzResourceAutomationDeleteAsync(Guid id, AzResourceAutomationType type)
        {
            await using var db = new HydraDbContext();
            // True only if a row had both the id and the type; a matching id with another type is
            // not deleted.
            return await db.AzResourceAutomations.Where(n => n.Id == id && n.Type == type).ExecuteDeleteAsync() > 0;
        }

        /// <summary>
        /// Stores the one notification of its type for a scene
        /// </summary>
        public static async Task SystemNotificationSetOrUpdateAsync(SystemNotification notification)
        {
            await using var db = new HydraDbContext();
            // Keyed only by scene and type, with the same untracked lookup as the automation
            // above; unlike there, a failing save throws instead of returning false.
            var stored = await db.SystemNotifications.AsNoTracking().FirstOrDefaultAsync(n => n.Scene == notification.Scene && n.Type == notification.Type);
            if (stored != null)
            {
                notification.Id = stored.Id;
                db.SystemNotifications.Update(notification);
            }
            else
            {
                db.SystemNotifications.Add(notification);
            }
            await db.SaveChangesAsync();
        }

        public static async Task<bool> SystemNotificationsDeleteOldDataAsync(DateTime olderThanUtc)
        {
            await using var db = new HydraDbContext();
            // Removed by ValidToUtc, the end of the notification's validity, not by when it was
            // made.
            await db.SystemNotifications.Where(n => n.ValidToUtc < olderThanUtc).ExecuteDeleteAsync();
            return true;
        }

        public static async Task<SystemState> SystemStateGetAsync(SystemStateType type)
        {
            await using var db = new HydraDbContext();
            return await db.SystemStates.AsNoTracking().FirstOrDefaultAsync(n => n.Type == type);
        }

        public static async Task ScriptSetOrUpdateAsync(Script script)
        {
            await using var db = new HydraDbContext();
            // An existing id updates the whole row, and any other id inserts; script collections
            // below work the same way.
            if (await db.Scripts.AnyAsync(n => n.Id == script.Id))
                db.Scripts.Update(script);
            else
                db.Scripts.Add(script);
            await db.SaveChangesAsync();
        }

        public static async Task ScriptCollectionSetOrUpdateAsync(ScriptCollection collection)
        {
            await using var db = new HydraDbContext();
            if (await db.ScriptCollections.AnyAsync(n => n.Id == collection.Id))
                db.ScriptCollections.Update(collection);
            else
                db.ScriptCollections.Add(collection);
            await db.SaveChangesAsync();
        }

        #endregion

        private static async Task<bool> SaveAsync(HydraDbContext db)
        {
            try
            {
                // Only DbUpdateException, such as a constraint violation, becomes false; other
                // exceptions and cancellations still propagate.
                await db.SaveChangesAsync();
                return true;
            }
            catch (DbUpdateException)
            {
                return false;
            }
        }
    }
}
