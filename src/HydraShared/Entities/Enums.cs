/*
 * Defines the enums of the entities; EF Core stores them as their integer values, so names may be
 * added as aliases but the numbers of existing members must not move.
 */
namespace HydraShared.Entities
{
    /// <summary>
    /// State of an action. Several names stand for one value: the engine and the web layer use them interchangeably.
    /// </summary>
    public enum ActionState
    {
        Open = 0,
        NotStarted = 0,
        Inprogress = 1,
        InProgress = 1,
        Done = 2,
        Completed = 2,
        Succeeded = 2,
        Error = 3,
        Failed = 3,
        /// <summary>
        /// Canceled is 4 while Cancelled is 5, the value of Canceling and Wait4Canceling, so the
        /// spelling picks the state.
        /// </summary>
        Canceled = 4,
        Canceling = 5,
        Wait4Canceling = 5,
        Cancelled = 5
    }

    public enum ActionType
    {
        /// <summary>
        /// Members take implicit values in order, None = 0 up to
        /// SystemMaintenanceCustomImageCreation = 43; inserting one in the middle shifts every
        /// later number and changes the meaning of stored actions.
        /// </summary>
        None,
        Batch,
        SessionHostDeallocate,
        SessionHostHibernate,
        SessionHostHibernateOnlyLogoffUsers,
        SessionHostStart,
        SessionHostRestart,
        SessionHostEnableLogon,
        SessionHostDisableLogon,
        SessionHostLogoffUsers,
        SessionHostMessageUsers,
        SessionHostResize,
        SessionHostRemoveWithVm,
        SessionHostRemoveWithoutVm,
        SessionHostAssignUser,
        SessionHostSetNote,
        SessionHostCreateManagedSnapShot,
        SessionHostReplaceRecreate,
        SessionHostRestoreManagedSnapShot,
        SessionHostSchedulesSet,
        SessionHostStartAndStopWithMaintenance,
        UserSessionMessage,
        UserSessionLogoff,
        UserDeleteFsLogixProfiles,
        UserSessionDisconnect,
        HostPoolAddSessionHosts,
        HostPoolAddSessionHostPartial,
        HostPoolAddTempSessionHosts,
        HostPoolReplaceSessionHosts,
        VmResize,
        VmOsDiskResize,
        SceneTestServicePrincipal,
        SceneStoreConfiguration,
        SceneStoreRoleBasedAccesses,
        ProvideLogs,
        SecurityUpdate,
        ScriptsAndCollectionsUpdate,
        SessionHostScriptOrCollectionStart,
        VmCreateImage,
        AzResourceAutomationStoreConfiguration,
        AzResourceAutomationDelete,
        AzResourceAutomationFileShareSetQuota,
        ImagingVm,
        SystemMaintenanceCustomImageCreation,
        /// <summary>
        /// Aliases: PowerOn = 20 and AutoadaptFileShare = 41; a member added after them without a
        /// value would continue from 42 and collide with ImagingVm.
        /// </summary>
        PowerOn = SessionHostStartAndStopWithMaintenance,
        AutoadaptFileShare = AzResourceAutomationFileShareSetQuota
    }

    public enum JobState
    {
        /// <summary>
        /// Running and Executing share 2, Failed and Faulted share 4; Enum.ToString on such a value
        /// may give either name.
        /// </summary>
        Idle = 0,
        Pending = 1,
        Running = 2,
        Executing = 2,
        Done = 3,
        Failed = 4,
        Faulted = 4,
        Canceled = 5,
        Disabled = 6
    }

    public enum JobType
    {
        MetricsCleanup,
        LicenseUpdate,
        AvdCacheQueryPlan
    }

    public enum ResourceType
    {
        Global,
        HostPool,
        SessionHost,
        UserSession,
        VM,
        StorageAccountFileShare
    }

    public enum AzResourceAutomationType
    {
        TemplateSpecsImageCreation,
        AutoadaptFileShare
    }

    public enum AzureVmPowerState
    {
        Unknown,
        Running,
        Starting,
        Stopping,
        Stopped,
        Deallocating,
        Deallocated
    }

    public enum DeploymentType
    {
        Normal,
        Temporary
    }

    public enum SystemNotificationSeverityType
    {
        Information,
        Critical
    }

    public enum SystemNotificationType
    {
        FileShares
    }

    public enum SystemStateType
    {
        /// <summary>
        /// GlobalConfig is 0, the default of the key; CryptoKey marks the row of
        /// AuthenticationEngine's key.
        /// </summary>
        GlobalConfig,
        CryptoKey
    }
}
