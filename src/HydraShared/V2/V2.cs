using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace HydraShared.V2
{
    /// <summary>
    /// An Azure Virtual Desktop host pool as Azure Resource Manager returns it
    /// </summary>
    public class HostPoolV2
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Starts as an empty instance, so a new object has Properties set before any data is
        /// filled in.
        /// </summary>
        public HostPoolV2Properties Properties { get; set; } = new();
    }

    public class HostPoolV2Properties
    {
        public SessionHostLoadBalancingAlgorithm LoadBalancerType { get; set; }
        /// <summary>"Automated" for a pool whose session hosts Azure manages</summary>
        public string ManagementType { get; set; }
    }

    /// <summary>
    /// Enums are written and read by member name, which is how Azure Resource Manager sends these
    /// values.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum SessionHostLoadBalancingAlgorithm
    {
        BreadthFirst,
        DepthFirst,
        Persistent,
        MultiplePersistent,
        Direct
    }

    public class SessionHostV2
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public SessionHostV2Properties Properties { get; set; } = new();
    }

    public class SessionHostV2Properties
    {
        public SessionHostStatus Status { get; set; }
        public bool AllowNewSession { get; set; }
        /// <summary>
        /// The user assigned to the host; only personal pools are expected to set it.
        /// </summary>
        public string AssignedUser { get; set; }
        public string ResourceId { get; set; }
        public int Sessions { get; set; }
    }

    /// <summary>
    /// The status of a session host as Azure reports it, and the power states of its VM (Deallocating, Deallocated, PoweredOff) and Deleting as the engine sees them
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum SessionHostStatus
    {
        Available,
        Unavailable,
        Shutdown,
        Disconnected,
        Upgrading,
        UpgradeFailed,
        NoHeartbeat,
        NotJoinedToDomain,
        DomainTrustRelationshipLost,
        SxSStackListenerNotReady,
        FSLogixNotHealthy,
        NeedsAssistance,
        Deallocating,
        Deallocated,
        PoweredOff,
        Deleting
    }

    public class UserSessionV2
    {
        public string Id { get; set; }
        public UserSessionV2Properties Properties { get; set; } = new();
    }

    public class UserSessionV2Properties
    {
        public string UserPrincipalName { get; set; }
        public string SessionState { get; set; }
    }

    /// <summary>
    /// A message shown to the users of a session
    /// </summary>
    public class UserMessage
    {
        public string MessageTitle { get; set; }
        public string MessageBody { get; set; }
    }
}
