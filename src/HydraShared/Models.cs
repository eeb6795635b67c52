using HydraShared.Entities;

namespace HydraShared
{
    /// <summary>
    /// How the session hosts of a pool are replaced or recreated with a new image
    /// </summary>
    public class ReplacementConfiguration
    {
        public enum ReplacementActionAfterComplete
        {
            None,
            RestoreState
        }

        public RolloutConfiguration HostConfiguration { get; set; }
        public bool RecreateInsteadOfReplace { get; set; }
        public bool KeepNic { get; set; }
        public bool UseSameSubnet { get; set; }
        public bool IgnoreHostsWithEqualImage { get; set; }
        public int OnlyTopN { get; set; }
        /// <summary>
        /// At least one host per bucket by default.
        /// </summary>
        public int BucketSize { get; set; } = 1;
        /// <summary>
        /// 1440 minutes = 24 hours.
        /// </summary>
        public int MaxWaitForAllHostsInMinutes { get; set; } = 1440;
        /// <summary>0 = as before, 1 = drain mode on, 2 = drain mode off</summary>
        public int DrainModeAfterComplete { get; set; }
        public ReplacementActionAfterComplete ActionAfterComplete { get; set; }
        public bool HostsWithSessionsSendMessage { get; set; }
        public string HostsWithSessionsSendMessageText { get; set; }
        /// <summary>
        /// Used together with HostsWithSessionsSendMessage and the logoff flag below.
        /// </summary>
        public int HostsWithSessionsSendMessageTimeoutMinutes { get; set; }
        public bool HostsWithSessionsSendMessageLogoffAfterTimeout { get; set; }
    }

    /// <summary>
    /// A script run on a VM by the Azure Run Command
    /// </summary>
    public class RunCommandInput
    {
        public string CommandId { get; set; }
        /// <summary>
        /// Initialised empty, so Script and Parameters are not null on a new instance.
        /// </summary>
        public List<string> Script { get; set; } = new();
        public List<RunCommandInputParameter> Parameters { get; set; } = new();
    }

    public class RunCommandInputParameter
    {
        public RunCommandInputParameter(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// The product's own settings of a session host, stored with it
    /// </summary>
    public class SessionHostAdvanced
    {
        public class SessionHostAdvancedScheduleClass
        {
            public bool Enabled { get; set; }
            public ActionType Action { get; set; }
            /// <summary>
            /// Initialised, so a new schedule has a Weekdays object to set.
            /// </summary>
            public AzResourceAutomationWeekdays Weekdays { get; set; } = new();
            public TimeSpan TimeFrom { get; set; }
        }

        public string Note { get; set; }
        public string AltVmResourceId { get; set; }
        /// <summary>
        /// Starts as an empty list, not null.
        /// </summary>
        public List<SessionHostAdvancedScheduleClass> Schedules { get; set; } = new();
    }
}
