/*
 * Defines the rows the engine stores and the plain objects it passes around or serializes into
 * JSON columns. Stored entities get their column defaults from HydraDbContext. A property name
 * ending in Encrypted marks a value that AuthenticationEngine re-encrypts when the key rotates,
 * whether it is a Scene column or sits inside the JSON of HostPoolEntity.Configuration or
 * AzResourceAutomation.ConfigurationJson. The transfer classes carry settings such as rollout,
 * imaging and file share options and schedules.
 */
using System.ComponentModel.DataAnnotations;

namespace HydraShared.Entities
{
    #region Stored entities

    /// <summary>
    /// A task for the engine: the web layer stores it Open, the ActionEngine runs it and writes state and result back.
    /// </summary>
    public class Action
    {
        public Guid Id { get; set; }
        public ActionType Type { get; set; }
        /// <summary>
        /// Stored as its integer value, so the aliases of ActionState cannot be told apart once
        /// saved.
        /// </summary>
        public ActionState State { get; set; }
        public Guid Scene { get; set; }
        public Guid TargetId { get; set; }
        public ResourceType ResourceType { get; set; }
        public string ResourceId { get; set; }
        public string ResourceName { get; set; }
        public string Configuration { get; set; }
        public string Result { get; set; }
        public string Exception { get; set; }
        public string CreatedFrom { get; set; }
        public Guid CorrelationParentId { get; set; }
        /// <summary>
        /// Has a database default, so EF Core leaves it out of an insert while it holds the CLR
        /// default and the row gets the database's current UTC time.
        /// </summary>
        public DateTime CreatedUtc { get; set; }
        /// <summary>
        /// Null until set; being nullable, it gets no database default.
        /// </summary>
        public DateTime? FinishedUtc { get; set; }
    }

    public class Job
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public JobType Type { get; set; }
        public JobState State { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsContinuously { get; set; }
        public int ReScheduleInMinutes { get; set; }
        public DateTime StartTimeUtc { get; set; }
        public DateTime NextRunUtc { get; set; }
        public string Configuration { get; set; }
        public string Result { get; set; }
        public string Exception { get; set; }
        public string CreatedFrom { get; set; }
        public Guid Scene { get; set; }
        public Guid CorrelationId { get; set; }
        public Guid CorrelationParentId { get; set; }
    }

    /// <summary>
    /// A tenant with the service principal the engine uses for it
    /// </summary>
    public class Scene
    {
        public Guid Id { get; set; }
        public string DisplayName { get; set; }
        public bool Enabled { get; set; }
        public Guid AadTenantId { get; set; }
        public Guid AadApplicationId { get; set; }
        /// <summary>
        /// SceneLoadAsync decrypts this column into the working secret of the scene.
        /// </summary>
        public string AadApplicationSecretEncrypted { get; set; }
        public string AadEndpoints { get; set; }
        /// <summary>
        /// May be null; AuthenticationScene.ResEndpoints then falls back to AadEndpoints.
        /// </summary>
        public string ResEndpoints { get; set; }
        /// <summary>
        /// A new secret column must keep the Encrypted suffix, since EstablishNewCryptoKey finds
        /// these columns by name through reflection.
        /// </summary>
        public string ResApplicationSecretEncrypted { get; set; }
        public string ResApplication2SecretEncrypted { get; set; }
        public string ResApplication3SecretEncrypted { get; set; }
        public string ResApplication4SecretEncrypted { get; set; }
        public string ResApplication5SecretEncrypted { get; set; }
    }

    public class RoleBasedAccess
    {
        public Guid Id { get; set; }
        public string Role { get; set; }
        public string UpnOrGroupName { get; set; }
        public Guid GroupId { get; set; }
        public string Note { get; set; }
        public Guid SceneId { get; set; }
        public Guid HostPoolId { get; set; }
    }

    /// <summary>
    /// On key rotation, every string property ending in Encrypted inside Configuration, at any
    /// depth, is re-encrypted; other JSON properties are written back unchanged but compacted.
    /// </summary>
    public class HostPoolEntity
    {
        public Guid Id { get; set; }
        public Guid Scene { get; set; }
        public string ResourceId { get; set; }
        /// <summary>JSON of the host pool's configuration (deployment tags, default rollout configuration)</summary>
        public string Configuration { get; set; }
        public DateTime LastSeenUtc { get; set; }
    }

    public class SessionHostEntity
    {
        public Guid Id { get; set; }
        public Guid Scene { get; set; }
        public Guid HostPoolId { get; set; }
        public string ResourceId { get; set; }
        public string VmResourceId { get; set; }
        /// <summary>JSON of the SessionHostAdvanced settings</summary>
        public string Advanced { get; set; }
        public DateTime LastSeenUtc { get; set; }
    }

    public class UserSessionEntity
    {
        public Guid Id { get; set; }
        public Guid Scene { get; set; }
        public Guid HostPoolId { get; set; }
        public string ResourceId { get; set; }
        public string Upn { get; set; }
        public DateTime LastSeenUtc { get; set; }
    }

    /// <summary>
    /// ConfigurationJson gets the same Encrypted-suffix rotation as host pool configurations, so a
    /// password such as ServiceDomainPwEncrypted stored in it stays readable after a key change.
    /// </summary>
    public class AzResourceAutomation
    {
        public Guid Id { get; set; }
        public Guid Scene { get; set; }
        public AzResourceAutomationType Type { get; set; }
        /// <summary>
        /// Makes the column NOT NULL, so saving a null ResourceId fails.
        /// </summary>
        [Required]
        public string ResourceId { get; set; }
        public string ConfigurationJson { get; set; }
        public DateTime NextRunUtc { get; set; }
        public DateTime LastRunTimeUtc { get; set; }
        public DateTime LastTimeSeenUtc { get; set; }
        public bool LastRunOk { get; set; }
        public string LastRunMessage { get; set; }
    }

    public class SystemNotification
    {
        public Guid Id { get; set; }
        public Guid Scene { get; set; }
        public string SceneDisplayName { get; set; }
        public SystemNotificationType Type { get; set; }
        public SystemNotificationSeverityType Severity { get; set; }
        public string Message { get; set; }
        public DateTime ValidToUtc { get; set; }
        /// <summary>
        /// Objects made in code start with Show true, while a row inserted without the column gets
        /// false, the default HydraDbContext gives non-nullable value types.
        /// </summary>
        public bool Show { get; set; } = true;
    }

    public class SystemState
    {
        /// <summary>
        /// The enum is the key, so there is at most one row per SystemStateType; the CryptoKey
        /// row's Store holds the base64 key.
        /// </summary>
        [Key]
        public SystemStateType Type { get; set; }
        public string Store { get; set; }
    }

    public class Script
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        /// <summary>The PowerShell script</summary>
        public string Content { get; set; }
    }

    public class ScriptCollection
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        /// <summary>The scripts of the collection in the order they run</summary>
        public List<Guid> Scripts { get; set; } = new();
    }

    public class Log
    {
        public Guid Id { get; set; }
        public DateTime TimeStampUtc { get; set; }
        public string Message { get; set; }
    }

    public class HostPoolStatistic
    {
        public Guid Id { get; set; }
        public Guid HostPoolId { get; set; }
        public DateTime TimeStampUtc { get; set; }
    }

    public class LocalHostPoolStatisticDetail
    {
        public Guid Id { get; set; }
        public Guid HostPoolId { get; set; }
        public DateTime TimeStampUtc { get; set; }
    }

    /// <summary>
    /// Reminds the user who stored a tenant's service principal to renew its secret in time
    /// </summary>
    public class LocalSpReminder
    {
        public Guid Id { get; set; }
        public string CreatedFrom { get; set; }
        public DateTime CreatedUtc { get; set; }
    }

    #endregion

    #region Configurations and transfer objects

    public class Correlation
    {
        public Guid Id { get; set; }
        public Guid ParentId { get; set; }
    }

    public class RoleBasedAccessView
    {
        public Guid Id { get; set; }
        public string Role { get; set; }
        public string UpnOrGroupName { get; set; }
        public string Note { get; set; }
        /// <summary>"sceneId;hostPoolId"</summary>
        public string SceneHpIdf { get; set; }
    }

    public class SceneTestConnection
    {
        public string TenantId { get; set; }
        public string ApplicationId { get; set; }
        /// <summary>
        /// Carries the secret in plain text and without the Encrypted suffix, so key rotation does
        /// not touch it.
        /// </summary>
        public string ApplicationSecret { get; set; }
        public string Endpoints { get; set; }
    }

    public class ActionsBody
    {
        public ActionType? Action { get; set; }
        /// <summary>
        /// Nullable, so a body without an action type can be told apart from ActionType.None.
        /// </summary>
        public List<Guid> Ids { get; set; }
        public string Body { get; set; }
    }

    public class RolloutCommand
    {
        public int Count { get; set; }
        public int BucketSize { get; set; }
        public RolloutConfiguration RolloutConfiguration { get; set; }
    }

    public class UpnHostPool
    {
        public string Upn { get; set; }
        public Guid HostPoolId { get; set; }
    }

    public class AzResourceAutomationVmImageCreation
    {
        public Guid TemplateId { get; set; }
        public string VmResourceId { get; set; }
        public Guid ScriptOrCollectionOnMaster { get; set; }
        public string ServiceDomainUser { get; set; }
        public string ServiceDomainPwEncrypted { get; set; }
        public bool StrongGeneralizing { get; set; }
        public string ImageName { get; set; }
        public bool ImageAutoNaming { get; set; }
        public string ImageNote { get; set; }
        public bool TagAsTestImage { get; set; }
        public string ImageResourceGroupId { get; set; }
        public int ImageKeepVersions { get; set; }
        public string SharedImageGalleryDefinitionId { get; set; }
        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        public List<string> SharedImageGalleryDefinitionIdRegions { get; set; } = new();
        public bool SharedImageGalleryDateNaming { get; set; }
        public bool SharedImageGalleryDefinitionShallowReplication { get; set; }
        public bool SharedImageGalleryDefinitionRemoveImageAfterCopying { get; set; }
        public int SharedImageKeepVersions { get; set; }
        public string HciLocationId { get; set; }
        public int HciLocationImageKeepVersions { get; set; }
        public bool HciLocationRemoveImageAfterCopying { get; set; }
        public AzResourceAutomationSchedule TemplateSchedule { get; set; }
    }

    public class AzResourceAutomationSchedule
    {
        public bool Enabled { get; set; }
        public DateTime DateStart { get; set; }
        public DateTime DateEnd { get; set; }
        /// <summary>Only the n-th of the weekday in a month (1-4, 5 = the last); 0 = every week</summary>
        public int RepeatMonth { get; set; }
        /// <summary>Every n-th week counted from the week of DateStart; 0 or 1 = every week</summary>
        public int RepeatWeek { get; set; }
        public TimeSpan TimeFrom { get; set; }
        /// <summary>
        /// Starts with every day false, so a schedule read without weekdays is not null unless set
        /// to null.
        /// </summary>
        public AzResourceAutomationWeekdays Weekdays { get; set; } = new();
    }

    public class AzResourceAutomationWeekdays
    {
        public bool Mo { get; set; }
        public bool Tu { get; set; }
        public bool We { get; set; }
        public bool Th { get; set; }
        public bool Fr { get; set; }
        public bool Sa { get; set; }
        public bool Su { get; set; }
    }

    public class AzResourceAutomationStorageAccountFileShare
    {
        public long AlertIfLessGb { get; set; }
        public long SpareSpaceInGb { get; set; }
        public long MaxSpaceInGb { get; set; }
        public bool AutoAdaptFileShare { get; set; }
        public bool AllowShrinking { get; set; }
        public DateTime LastShrink { get; set; }
    }

    public class AzResStorageAccountShareUsage
    {
        public Guid Scene { get; set; }
        public string SceneName { get; set; }
        public string Name { get; set; }
        public string Share { get; set; }
        public string ResourceId { get; set; }
        public long QuotaGb { get; set; }
        public long UsageGb { get; set; }
        public DateTime DateTimeUtc { get; set; }
    }

    public class GeneralResourceClassSimple
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class StorageAccountFileShare
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Starts as an empty object, so a share read without properties has ShareQuota 0 and
        /// ShareUsageBytes 0 rather than a null Properties.
        /// </summary>
        public StorageAccountFileShareProperties Properties { get; set; } = new();
    }

    public class StorageAccountFileShareProperties
    {
        public int ShareQuota { get; set; }
        /// <summary>
        /// Byte counts need a long: 5 GiB is 5368709120 bytes, more than int's 2147483647.
        /// </summary>
        public long ShareUsageBytes { get; set; }
    }

    /// <summary>
    /// How new session hosts of a host pool are rolled out
    /// </summary>
    public class RolloutConfiguration
    {
        public string Initiator { get; set; }
        public string ImageResourceId { get; set; }
        public string VmSizeDefault { get; set; }
        public int DiskSizeInGb { get; set; }
        public string VmNamePrefix { get; set; }
        public string SubNetResourceId { get; set; }
        public bool UseSpotInstance { get; set; }
        /// <summary>Users (UPN) to assign, separated by ";", one for each new host of a personal pool</summary>
        public string AssignToUsers { get; set; }
        public string LocalAdminName { get; set; }
        /// <summary>
        /// LocalPwEncrypted and JoinDomainPwEncrypted keep their Encrypted suffix, so they are
        /// re-encrypted on key rotation whenever this object sits in a host pool's Configuration
        /// JSON.
        /// </summary>
        public string LocalPwEncrypted { get; set; }
        public string JoinDomainName { get; set; }
        public string JoinDomainUser { get; set; }
        public string JoinDomainPwEncrypted { get; set; }
        public string OptUseNsg { get; set; }
        /// <summary>
        /// Unlike the list fields of the other classes here, these have no initializer and stay
        /// null unless set.
        /// </summary>
        public List<string> OptUseAsgs { get; set; }
        public List<string> OptUseLoadBalancerBackendPools { get; set; }
    }

    /// <summary>
    /// The global configuration stored as system state (read by the MasterJob)
    /// </summary>
    public class SystemStateGlobalConfig
    {
        public bool LogInsideTimeStamps { get; set; }
        public bool DebugDontDeallocateVmIfImagingFailed { get; set; }
        public bool MonitoringStoreFileShareUsage { get; set; }
        public int MonitoringStoreFileShareUsageIntervalMinutes { get; set; }
        public bool RolloutSetQuota { get; set; }
    }

    #endregion
}
