// Replacement for the unserved package Azure.ResourceManager.Network: only the members the WorkerEngine calls,
// doing the REST calls through the ArmClient pipeline and (de)serializing the ARM JSON shape.
using System.Text.Json.Nodes;
using Azure.Core;
using Azure.ResourceManager.Network.Models;
using Azure.ResourceManager.Resources;
using Azure.ResourceManager.Resources.Models;
using AzureSdk;

namespace Azure.ResourceManager.Network.Models
{
    public class NetworkResourceData
    {
        public ResourceIdentifier Id { get; set; }

        public string Name { get; set; }

        // The "properties" read from the service, written back under the modelled ones, so a read-modify-PUT
        // keeps what this replacement does not model (e.g. the private IP settings of an ipConfiguration).
        internal JsonObject RawProperties { get; set; }

        internal JsonObject ToJson()
        {
            var json = new JsonObject();
            ArmRest.Set(json, "id", Id?.ToString());
            ArmRest.Set(json, "name", Name);
            var properties = RawProperties?.DeepClone() as JsonObject ?? new JsonObject();
            Write(json, properties);
            ArmRest.Set(json, "properties", properties.Count > 0 ? properties : null);
            return json;
        }

        internal static T FromJson<T>(JsonNode node) where T : NetworkResourceData, new()
        {
            if (node is not JsonObject json)
            {
                return null;
            }
            string id = (string)json["id"];
            var data = new T { Id = id == null ? null : new ResourceIdentifier(id), Name = (string)json["name"] };
            data.RawProperties = json["properties"]?.DeepClone() as JsonObject;
            data.Read(json, data.RawProperties ?? new JsonObject());
            return data;
        }

        internal static JsonArray WriteList<T>(IList<T> items) where T : NetworkResourceData
        {
            // An empty list is left out of the body instead of being sent as [], while the SDK
            // writes [] for a list that was read or changed. Because RawProperties is kept,
            // clearing a list removes that key from the PUT.
            return items.Count == 0 ? null : new JsonArray(items.Select(item => (JsonNode)item.ToJson()).ToArray());
        }

        internal static void ReadList<T>(JsonNode node, IList<T> items) where T : NetworkResourceData, new()
        {
            items.Clear();
            foreach (var item in node as JsonArray ?? new JsonArray())
            {
                items.Add(FromJson<T>(item));
            }
        }

        // Writes/reads the members of a derived class: top-level ones in json, the others in properties.
        internal virtual void Write(JsonObject json, JsonObject properties)
        {
        }

        internal virtual void Read(JsonObject json, JsonObject properties)
        {
        }
    }

    public class NetworkTrackedResourceData : NetworkResourceData
    {
        public AzureLocation? Location { get; set; }

        public IDictionary<string, string> Tags { get; } = new Dictionary<string, string>();

        internal override void Write(JsonObject json, JsonObject properties)
        {
            ArmRest.Set(json, "location", Location?.ToString());
            ArmRest.Set(json, "tags", Tags.Count > 0 ? ArmRest.WriteTags(Tags) : null);
        }

        internal override void Read(JsonObject json, JsonObject properties)
        {
            string location = (string)json["location"];
            Location = location == null ? null : new AzureLocation(location);
            Tags.Clear();
            foreach (var kvp in ArmRest.ReadTags(json))
            {
                Tags.Add(kvp);
            }
        }
    }
}

namespace Azure.ResourceManager.Network
{
    public class ApplicationSecurityGroupData : NetworkTrackedResourceData
    {
    }

    public class BackendAddressPoolData : NetworkResourceData
    {
    }

    public class NetworkSecurityGroupData : NetworkTrackedResourceData
    {
    }

    public class SubnetData : NetworkResourceData
    {
    }

    /// <summary>
    /// Only id, name, location and tags are modelled; address space, subnets and everything else in
    /// the SDK's VirtualNetworkData live only in RawProperties.
    /// </summary>
    public class VirtualNetworkData : NetworkTrackedResourceData
    {
    }

    public class NetworkInterfaceIPConfigurationData : NetworkResourceData
    {
        public IList<ApplicationSecurityGroupData> ApplicationSecurityGroups { get; } = new List<ApplicationSecurityGroupData>();

        public IList<BackendAddressPoolData> LoadBalancerBackendAddressPools { get; } = new List<BackendAddressPoolData>();

        public bool? Primary { get; set; }

        public SubnetData Subnet { get; set; }

        internal override void Write(JsonObject json, JsonObject properties)
        {
            ArmRest.Set(properties, "primary", Primary);
            ArmRest.Set(properties, "subnet", Subnet?.ToJson());
            ArmRest.Set(properties, "applicationSecurityGroups", WriteList(ApplicationSecurityGroups));
            ArmRest.Set(properties, "loadBalancerBackendAddressPools", WriteList(LoadBalancerBackendAddressPools));
        }

        internal override void Read(JsonObject json, JsonObject properties)
        {
            Primary = (bool?)properties["primary"];
            Subnet = FromJson<SubnetData>(properties["subnet"]);
            ReadList(properties["applicationSecurityGroups"], ApplicationSecurityGroups);
            ReadList(properties["loadBalancerBackendAddressPools"], LoadBalancerBackendAddressPools);
        }
    }

    public class NetworkInterfaceData : NetworkTrackedResourceData
    {
        public bool? EnableAcceleratedNetworking { get; set; }

        public ExtendedLocation ExtendedLocation { get; set; }

        public IList<NetworkInterfaceIPConfigurationData> IPConfigurations { get; } = new List<NetworkInterfaceIPConfigurationData>();

        public NetworkSecurityGroupData NetworkSecurityGroup { get; set; }

        internal override void Write(JsonObject json, JsonObject properties)
        {
            base.Write(json, properties);
            ArmRest.Set(json, "extendedLocation", ArmRest.WriteExtendedLocation(ExtendedLocation));
            ArmRest.Set(properties, "enableAcceleratedNetworking", EnableAcceleratedNetworking);
            ArmRest.Set(properties, "networkSecurityGroup", NetworkSecurityGroup?.ToJson());
            ArmRest.Set(properties, "ipConfigurations", WriteList(IPConfigurations));
        }

        internal override void Read(JsonObject json, JsonObject properties)
        {
            base.Read(json, properties);
            ExtendedLocation = ArmRest.ReadExtendedLocation(json["extendedLocation"]);
            EnableAcceleratedNetworking = (bool?)properties["enableAcceleratedNetworking"];
            NetworkSecurityGroup = FromJson<NetworkSecurityGroupData>(properties["networkSecurityGroup"]);
            ReadList(properties["ipConfigurations"], IPConfigurations);
        }
    }

    public static class NetworkExtensions
    {
        /// <summary>
        /// Every call uses this fixed version, while the SDK's clients use an API version set for
        /// the resource type in ArmClientOptions when there is one.
        /// </summary>
        internal const string ApiVersion = "2024-05-01";

        /// <summary>
        /// The id's resource type is not checked, here or in GetVirtualNetworkResource, while the
        /// SDK's methods throw ArgumentException for an id of another type.
        /// </summary>
        public static NetworkInterfaceResource GetNetworkInterfaceResource(this ArmClient client, ResourceIdentifier id) => new NetworkInterfaceResource(client, id, null);

        public static NetworkInterfaceCollection GetNetworkInterfaces(this ResourceGroupResource resourceGroupResource)
        {
            return resourceGroupResource.GetCachedClient(client => new NetworkInterfaceCollection(client, resourceGroupResource.Id));
        }

        public static VirtualNetworkResource GetVirtualNetworkResource(this ArmClient client, ResourceIdentifier id) => new VirtualNetworkResource(client, id, null);
    }

    public class NetworkInterfaceCollection : ArmCollection
    {
        internal NetworkInterfaceCollection(ArmClient client, ResourceIdentifier id) : base(client, id)
        {
        }

        /// <summary>
        /// waitUntil is ignored: the PUT's answer is returned as a completed operation, whereas the
        /// SDK with WaitUntil.Completed polls the long-running operation to its end.
        /// </summary>
        public virtual async Task<ArmOperation<NetworkInterfaceResource>> CreateOrUpdateAsync(WaitUntil waitUntil, string networkInterfaceName, NetworkInterfaceData data, CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrEmpty(networkInterfaceName);
            ArgumentNullException.ThrowIfNull(data);
            string path = Id + "/providers/Microsoft.Network/networkInterfaces/" + Uri.EscapeDataString(networkInterfaceName);
            Response response = await ArmRest.SendAsync(Pipeline, Endpoint, RequestMethod.Put, path, NetworkExtensions.ApiVersion, data.ToJson(), cancellationToken).ConfigureAwait(false);
            var answered = NetworkResourceData.FromJson<NetworkInterfaceData>(ArmRest.ParseBody(response));
            answered.Id ??= new ResourceIdentifier(Id + "/providers/Microsoft.Network/networkInterfaces/" + networkInterfaceName);
            return new CompletedArmOperation<NetworkInterfaceResource>(new NetworkInterfaceResource(Client, answered.Id, answered), response);
        }
    }

    public class NetworkInterfaceResource : ArmResource
    {
        private readonly NetworkInterfaceData _data;

        internal NetworkInterfaceResource(ArmClient client, ResourceIdentifier id, NetworkInterfaceData data) : base(client, id)
        {
            _data = data;
        }

        public virtual bool HasData => _data != null;

        public virtual NetworkInterfaceData Data => _data ?? throw new InvalidOperationException("No data: call GetAsync first.");

        public virtual async Task<Response<NetworkInterfaceResource>> GetAsync(string expand = null, CancellationToken cancellationToken = default)
        {
            Response response = await ArmRest.SendAsync(Pipeline, Endpoint, RequestMethod.Get, Id.ToString(), NetworkExtensions.ApiVersion, null, cancellationToken, expand).ConfigureAwait(false);
            var data = NetworkResourceData.FromJson<NetworkInterfaceData>(ArmRest.ParseBody(response));
            data.Id ??= Id;
            return Response.FromValue(new NetworkInterfaceResource(Client, data.Id, data), response);
        }

        /// <summary>
        /// waitUntil is ignored, where the SDK polls the long-running delete.
        /// </summary>
        public virtual async Task<ArmOperation> DeleteAsync(WaitUntil waitUntil, CancellationToken cancellationToken = default)
        {
            Response response = await ArmRest.SendAsync(Pipeline, Endpoint, RequestMethod.Delete, Id.ToString(), NetworkExtensions.ApiVersion, null, cancellationToken).ConfigureAwait(false);
            return new CompletedArmOperation(response);
        }
    }

    public class VirtualNetworkResource : ArmResource
    {
        private readonly VirtualNetworkData _data;

        internal VirtualNetworkResource(ArmClient client, ResourceIdentifier id, VirtualNetworkData data) : base(client, id)
        {
            _data = data;
        }

        public virtual bool HasData => _data != null;

        public virtual VirtualNetworkData Data => _data ?? throw new InvalidOperationException("No data: call GetAsync first.");

        public virtual async Task<Response<VirtualNetworkResource>> GetAsync(string expand = null, CancellationToken cancellationToken = default)
        {
            Response response = await ArmRest.SendAsync(Pipeline, Endpoint, RequestMethod.Get, Id.ToString(), NetworkExtensions.ApiVersion, null, cancellationToken, expand).ConfigureAwait(false);
            var data = NetworkResourceData.FromJson<VirtualNetworkData>(ArmRest.ParseBody(response));
            data.Id ??= Id;
            return Response.FromValue(new VirtualNetworkResource(Client, data.Id, data), response);
        }
    }
}
