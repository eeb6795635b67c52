/*
 * Drives the file-share automation through the running worker and checks the effects in Azure
 * resources, the database and calls sent to the Log Analytics logs endpoint. A quota action sets a
 * share's quota. A GlobalConfig row switches share-usage reporting to Log Analytics. Due
 * AutoadaptFileShare automations resize shares and raise or clear a file-share notification. A due
 * imaging schedule yields one imaging action. Work is made due by setting NextRunUtc a minute in
 * the past, and the tests poll with Engine.WaitForAsync until the background job has acted.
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
    /// File-share quotas and the MasterJob: global configuration, share usage to Log Analytics, auto-adapted quotas, due imaging
    /// </summary>
    [Collection("Engine")]
    public class MasterJobTests
    {
        /// <summary>
        /// Bytes per GiB as a long, so usage * Gb stays in range. For example, 95 * Gb =
        /// 102,005,473,280, which would overflow an int.
        /// </summary>
        private const long Gb = 1024L * 1024 * 1024;
        private const string Account = Engine.ResourceGroup + "/providers/Microsoft.Storage/storageAccounts/profiles";
        private readonly Engine _engine;

        public MasterJobTests(Engine engine)
        {
            _engine = engine;
        }

        private async Task<string> ShareAsync(string name, int quotaGb, long usageGb)
        {
            // PUTs the shared "profiles" account before each share, so any test can create shares
            // in any order.
            await _engine.PutAsync(Account, new { location = "westeurope", kind = "StorageV2", sku = new { name = "Standard_LRS" } });
            // The quota is given in GB, while the usage is converted to bytes because
            // shareUsageBytes is a byte count.
            return (await _engine.PutAsync($"{Account}/fileServices/default/shares/{name}", new { properties = new { shareQuota = quotaGb, shareUsageBytes = usageGb * Gb } }))["id"].ToString();
        }

        private async Task<int> QuotaAsync(string share) => (int)(await _engine.GetAsync(share))["properties"]["shareQuota"];

        private static async Task<AzResourceAutomation> AutomationAsync(string share)
        {
            // Single throws when the resource has no automation or more than one.
            return (await Repository.AzResourceAutomationsGetAsync(resourceId: share)).Single();
        }

        [Fact]
        public async Task QuotaIsSetByAction()
        {
            var share = await ShareAsync("quota", 100, 10);
            // The configuration string "200" is the new quota in GB.
            var set = await _engine.RunAsync(new Action { Type = ActionType.AzResourceAutomationFileShareSetQuota, Scene = Engine.SceneId, ResourceId = share, Configuration = "200" });
            Assert.Equal((ActionState.Done, "New Quota set successfully", 200), (set.State, set.Result, await QuotaAsync(share)));

            // Targets a share id that does not exist; the action ends in Error with "Quota could
            // not be set".
            var unknown = await _engine.RunAsync(new Action { Type = ActionType.AutoadaptFileShare, Scene = Engine.SceneId, ResourceId = share + "-gone", Configuration = "200" });
            Assert.Equal((ActionState.Error, "Quota could not be set"), (unknown.State, unknown.Result));
        }

        [Fact]
        public async Task GlobalConfigurationIsReadAndShareUsageGoesToLogAnalytics()
        {
            await ShareAsync("usage", 100, 42);
            var archive = Engine.ResourceGroup + "/providers/Microsoft.Storage/storageAccounts/archive";
            await _engine.PutAsync(archive, new { location = "westeurope", kind = "StorageV2", sku = new { name = "Standard_LRS" } });
            await _engine.PutAsync(archive + "/fileServices/default/shares/archive", new { properties = new { shareQuota = 10, shareUsageBytes = 0 } });
            await using (var db = new HydraDbContext())
            {
                // Enables MonitoringStoreFileShareUsage by writing a GlobalConfig row.
                // Config.GlobalConfig picks it up later, which is why the next line waits for it.
                db.SystemStates.Add(new SystemState { Type = SystemStateType.GlobalConfig, Store = JsonConvert.SerializeObject(new SystemStateGlobalConfig { MonitoringStoreFileShareUsage = true }) });
                await db.SaveChangesAsync();
            }
            await Engine.WaitForAsync(() => Task.FromResult(Config.GlobalConfig), n => n.MonitoringStoreFileShareUsage);
            // Waits until a StorageStatistics batch contains the "archive" share, which shows that
            // shares of every storage account in the group are reported, not only "profiles".
            var logs = await Engine.WaitForAsync(() => _engine.ReceivedAsync("api/logs"), n => n.Any(m => m["logType"].ToString() == "StorageStatistics" && m["body"].Any(s => s["Share"].ToString() == "archive")));
            var shares = logs.Last(n => n["logType"].ToString() == "StorageStatistics")["body"];
            var usage = shares.Single(n => n["Share"].ToString() == "usage");
            Assert.Contains(shares, n => n["Share"].ToString() == "archive");
            // The "usage" share's 42 * Gb bytes are reported as UsageGb 42, its QuotaGb is 100,
            // Name is the storage account, and the time field is DateTimeUtc.
            Assert.Equal((42, 100, "profiles", "DateTimeUtc"), ((int)usage["UsageGb"], (int)usage["QuotaGb"], usage["Name"].ToString(), logs.Last()["timeGeneratedField"].ToString()));

            await using (var db = new HydraDbContext())
                await db.SystemStates.Where(n => n.Type == SystemStateType.GlobalConfig).ExecuteUpdateAsync(n => n.SetProperty(m => m.Store, "{}"));
            await Engine.WaitForAsync(() => Task.FromResult(Config.GlobalConfig), n => !n.MonitoringStoreFileShareUsage);
        }

        [Fact]
        public async Task QuotasAreAdaptedAndFailuresNotified()
        {
            var full = await ShareAsync("full", 100, 95);
            var empty = await ShareAsync("empty", 100, 10);
            var limited = await ShareAsync("limited", 100, 99);
            async Task AutomateAsync(string share, AzResourceAutomationStorageAccountFileShare configuration)
            {
                await Repository.AzResourceAutomationSetOrUpdateAsync(new AzResourceAutomation
                {
                    Scene = Engine.SceneId, Type = AzResourceAutomationType.AutoadaptFileShare, ResourceId = share, NextRunUtc = DateTime.UtcNow.AddMinutes(-1), ConfigurationJson = JsonConvert.SerializeObject(configuration)
                });
            }
            // Usage is 95 and spare is 20, so the target is 115, capped at MaxSpaceInGb 110; the
            // quota grows from 100 to 110.
            await AutomateAsync(full, new() { AlertIfLessGb = 10, SpareSpaceInGb = 20, MaxSpaceInGb = 110, AutoAdaptFileShare = true });
            // Usage is 10 and spare is 20, so the target is 30. AllowShrinking lets the quota drop
            // from 100 to 30.
            await AutomateAsync(empty, new() { AlertIfLessGb = 10, SpareSpaceInGb = 20, MaxSpaceInGb = 1000, AutoAdaptFileShare = true, AllowShrinking = true });
            // Usage is 99 and spare is 20, so the target is 119, but the maximum of 100 equals the
            // current quota; the resize fails with the quota-limit message.
            await AutomateAsync(limited, new() { AlertIfLessGb = 10, SpareSpaceInGb = 20, MaxSpaceInGb = 100, AutoAdaptFileShare = true });

            var raised = await Engine.WaitForAsync(() => AutomationAsync(full), n => n.LastRunMessage != null);
            Assert.Equal($"Resizing share was successful. Usage: 95 GByte; Last quota: 100 GByte; New quota: 110 GByte for: {full}", raised.LastRunMessage);
            Assert.Equal((110, true), (await QuotaAsync(full), raised.LastRunOk));
            var shrunk = await Engine.WaitForAsync(() => AutomationAsync(empty), n => n.LastRunMessage != null);
            Assert.Equal((30, true), (await QuotaAsync(empty), shrunk.LastRunOk));
            // The shrink writes its time back into the automation's ConfigurationJson as
            // LastShrink.
            Assert.True(JsonConvert.DeserializeObject<AzResourceAutomationStorageAccountFileShare>(shrunk.ConfigurationJson).LastShrink > DateTime.UtcNow.AddMinutes(-5));
            var failed = await Engine.WaitForAsync(() => AutomationAsync(limited), n => n.LastRunMessage != null);
            Assert.StartsWith("Resizing share failed while quota limit is reached", failed.LastRunMessage);
            // After the resize, no AutoadaptFileShare action for the full share is left running or
            // waiting.
            Assert.Empty(await Repository.ActionsRunningWaitingGetAsync(Engine.SceneId, ActionType.AutoadaptFileShare, full));

            async Task<SystemNotification> NotificationAsync()
            {
                await using var db = new HydraDbContext();
                // SingleAsync requires exactly one FileShares notification row, which the job
                // updates in place.
                return await db.SystemNotifications.AsNoTracking().SingleAsync(n => n.Type == SystemNotificationType.FileShares);
            }
            Assert.Equal(SystemNotificationSeverityType.Critical, (await Engine.WaitForAsync(NotificationAsync, n => n.Severity == SystemNotificationSeverityType.Critical)).Severity);
            await using (var db = new HydraDbContext())
                await db.AzResourceAutomations.Where(n => !n.LastRunOk).ExecuteDeleteAsync();
            var cleared = await Engine.WaitForAsync(NotificationAsync, n => !n.Show);
            Assert.Equal(SystemNotificationSeverityType.Information, cleared.Severity);
        }

        [Fact]
        public async Task DueImagingScheduleYieldsOneImagingAction()
        {
            var vm = Engine.ResourceGroup + "/providers/Microsoft.Compute/virtualMachines/not-there";
            // Enabled Monday schedule at 03:00 that started yesterday; after the run, NextRunUtc
            // must move to a future Monday.
            var schedule = new AzResourceAutomationSchedule { Enabled = true, DateStart = DateTime.UtcNow.AddDays(-1), TimeFrom = new TimeSpan(3, 0, 0), Weekdays = new() { Mo = true } };
            await Repository.AzResourceAutomationMultipleSetOrUpdateAsync(new AzResourceAutomation
            {
                Scene = Engine.SceneId, Type = AzResourceAutomationType.TemplateSpecsImageCreation, ResourceId = vm, NextRunUtc = DateTime.UtcNow.AddMinutes(-1),
                ConfigurationJson = JsonConvert.SerializeObject(new AzResourceAutomationVmImageCreation { VmResourceId = vm, TemplateSchedule = schedule })
            });

            var automation = await Engine.WaitForAsync(() => AutomationAsync(vm), n => n.NextRunUtc > DateTime.UtcNow);
            Assert.Equal(DayOfWeek.Monday, automation.NextRunUtc.DayOfWeek);
            // The pause gives the job time to queue a second imaging action if it were going to;
            // SingleAsync then fails on duplicates.
            await Task.Delay(3000);
            await using var db = new HydraDbContext();
            var imaging = await db.Actions.AsNoTracking().SingleAsync(n => n.Type == ActionType.ImagingVm && n.ResourceId == vm);
            // The VM id does not exist, so the queued imaging action ends in Error with "VM not
            // found".
            imaging = await Engine.WaitForAsync(() => Repository.ActionGetAsync(imaging.Id), n => n.State == ActionState.Error);
            Assert.Contains("VM not found to start imaging", imaging.Result);
        }
    }
}
