/*
 * Holds the engine's settings as static properties with built-in defaults; Load copies matching
 * keys of the "Config" section over them by reflection and keeps the AzureEnvironments section for
 * later lookups by name.
 */
using System.Reflection;
using HydraShared.Entities;
using Microsoft.Extensions.Configuration;

namespace HydraShared
{
    /// <summary>
    /// The engine's settings (section "Config" of the app settings) and the global configuration from the database
    /// </summary>
    public static class Config
    {
        public static string ConnectionString { get; set; }
        /// <summary>
        /// Each default applies when the Config section lacks the key of the same name.
        /// </summary>
        public static int ActionsEngineReadJobsEachSeconds { get; set; } = 5;
        public static int StartNewActionsInBunchesOf { get; set; } = 10;
        public static int JobsEngineReadJobsEachSeconds { get; set; } = 30;
        public static int MasterJobEngineReadConfigEachSeconds { get; set; } = 60;
        public static int AutoadaptFileSharesIntervalMinutes { get; set; } = 60;
        public static int WorkerThreatsRefreshSeconds { get; set; } = 60;
        public static bool HostPoolStatisticDataLocal { get; set; }
        public static bool UseAppServiceLogFilePath { get; set; }
        public static string LocalExchangePath { get; set; }
        public static string UpdateScriptAndCollectionsBackendUrl { get; set; }
        public static string LicenseBackendUrl { get; set; }
        public static string TeamsWebhookUrl { get; set; }
        public static string AvdDscModulesUrl { get; set; }
        public static string LogAnalyticsWorkspaceId { get; set; }
        public static string LogAnalyticsSharedKey { get; set; }
        public static string LogAnalyticsUrl { get; set; }

        /// <summary>
        /// Azure environments defined in the settings, by name (section "AzureEnvironments")
        /// </summary>
        public static IConfigurationSection AzureEnvironments { get; set; }

        /// <summary>
        /// Not filled by Load, whose loop takes only string and primitive properties; it starts as
        /// an object with default values.
        /// </summary>
        public static SystemStateGlobalConfig GlobalConfig { get; set; } = new();

        public static void Load(IConfiguration configuration)
        {
            var section = configuration.GetSection("Config");
            // Keys must equal property names, so Config:StartNewActionsInBunchesOf = "20" becomes
            // the int 20; a value that does not convert, such as "abc" for an int, throws
            // FormatException and stops the load.
            foreach (var property in typeof(Config).GetProperties(BindingFlags.Public | BindingFlags.Static))
            {
                var value = section[property.Name];
                if (value != null && (property.PropertyType == typeof(string) || property.PropertyType.IsPrimitive))
                    property.SetValue(null, Convert.ChangeType(value, property.PropertyType));
            }
            AzureEnvironments = configuration.GetSection("AzureEnvironments");
        }
    }
}
