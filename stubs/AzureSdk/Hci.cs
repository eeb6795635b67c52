// Replacement for the unserved package Azure.ResourceManager.Hci (Arc VM API of 1.2.0): only the members the
// WorkerEngine calls, doing the REST calls through the ArmClient pipeline and (de)serializing the ARM JSON shape.
using System.Text.Json.Nodes;
using Azure.Core;
using Azure.ResourceManager.Hci.Models;
using Azure.ResourceManager.Models;
using Azure.ResourceManager.Resources;
using AzureSdk;

namespace Azure.ResourceManager.Hci.Models
{
    public class ArcVmExtendedLocation
    {
        public ArcVmExtendedLocationType? ExtendedLocationType { get; set; }

        public string Name { get; set; }
    }

    public readonly struct ArcVmExtendedLocationType : IEquatable<ArcVmExtendedLocationType>
    {
        private readonly string _value;

        public ArcVmExtendedLocationType(string value) => _value = value ?? throw new ArgumentNullException(nameof(value));

        public static ArcVmExtendedLocationType CustomLocation { get; } = new ArcVmExtendedLocationType("CustomLocation");

        public static bool operator ==(ArcVmExtendedLocationType left, ArcVmExtendedLocationType right) => left.Equals(right);

        public static bool operator !=(ArcVmExtendedLocationType left, ArcVmExtendedLocationType right) => !left.Equals(right);

        public override bool Equals(object obj) => obj is ArcVmExtendedLocationType other && Equals(other);

        public bool Equals(ArcVmExtendedLocationType other) => string.Equals(_value, other._value, StringComparison.InvariantCultureIgnoreCase);

        public override int GetHashCode() => _value == null ? 0 : StringComparer.InvariantCultureIgnoreCase.GetHashCode(_value);

        public override string ToString() => _value;
    }

    public readonly struct HyperVGeneration : IEquatable<HyperVGeneration>
    {
        private readonly string _value;

        public HyperVGeneration(string value) => _value = value ?? throw new ArgumentNullException(nameof(value));

        public static HyperVGeneration V1 { get; } = new HyperVGeneration("V1");

        public static HyperVGeneration V2 { get; } = new HyperVGeneration("V2");

        public static bool operator ==(HyperVGeneration left, HyperVGeneration right) => left.Equals(right);

        public static bool operator !=(HyperVGeneration left, HyperVGeneration right) => !left.Equals(right);

        public override bool Equals(object obj) => obj is HyperVGeneration other && Equals(other);

        public bool Equals(HyperVGeneration other) => string.Equals(_value, other._value, StringComparison.InvariantCultureIgnoreCase);

        public override int GetHashCode() => _value == null ? 0 : StringComparer.InvariantCultureIgnoreCase.GetHashCode(_value);

        public override string ToString() => _value;
    }

    public enum OperatingSystemType
    {
        Windows,
        Linux
    }
}

namespace Azure.ResourceManager.Hci
{
    public class GalleryImageData : TrackedResourceData
    {
        public GalleryImageData(AzureLocation location) : base(location)
        {
        }

        /// <summary>
        /// SystemData is always null, and FromJson reads only the members modelled here. The SDK's
        /// GalleryImageData also takes systemData and the image's other properties from the answer.
        /// </summary>
        internal GalleryImageData(ResourceIdentifier id, string name, ResourceType resourceType, IDictionary<string, string> tags, AzureLocation location)
            : base(id, name, resourceType, null, tags, location)
        {
        }

        public ArcVmExtendedLocation ExtendedLocation { get; set; }

        public Models.HyperVGeneration? HyperVGeneration { get; set; }

        public string ImagePath { get; set; }

        public OperatingSystemType? OSType { get; set; }

        // Body of a PUT: id, name and type are read-only and not written, as in the SDK.
        internal JsonObject ToJson()
        {
            var json = new JsonObject { ["location"] = Location.ToString(), ["tags"] = ArmRest.WriteTags(Tags) };
            if (ExtendedLocation != null)
            {
                var extendedLocation = new JsonObject();
                ArmRest.Set(extendedLocation, "type", ExtendedLocation.ExtendedLocationType?.ToString());
                ArmRest.Set(extendedLocation, "name", ExtendedLocation.Name);
                json["extendedLocation"] = extendedLocation;
            }
            var properties = new JsonObject();
            ArmRest.Set(properties, "imagePath", ImagePath);
            ArmRest.Set(properties, "osType", OSType?.ToString());
            ArmRest.Set(properties, "hyperVGeneration", HyperVGeneration?.ToString());
            json["properties"] = properties;
            return json;
        }

        internal static GalleryImageData FromJson(JsonObject json)
        {
            string id = (string)json["id"];
            string type = (string)json["type"];
            var data = new GalleryImageData(
                id == null ? null : new ResourceIdentifier(id),
                (string)json["name"],
                type == null ? default : new ResourceType(type),
                ArmRest.ReadTags(json),
                new AzureLocation((string)json["location"] ?? string.Empty));
            if (json["extendedLocation"] is JsonObject extendedLocation)
            {
                string type2 = (string)extendedLocation["type"];
                data.ExtendedLocation = new ArcVmExtendedLocation { ExtendedLocationType = type2 == null ? null : new ArcVmExtendedLocationType(type2), Name = (string)extendedLocation["name"] };
            }
            var properties = json["properties"] as JsonObject;
            data.ImagePath = (string)properties?["imagePath"];
            data.OSType = Enum.TryParse((string)properties?["osType"], true, out OperatingSystemType osType) ? osType : null;
            string generation = (string)properties?["hyperVGeneration"];
            data.HyperVGeneration = generation == null ? null : new Models.HyperVGeneration(generation);
            return data;
        }
    }

    public static class HciExtensions
    {
        /// <summary>
        /// Every call uses this fixed version, while the SDK's clients use an API version set for
        /// the resource type in ArmClientOptions when there is one.
        /// </summary>
        internal const string ApiVersion = "2024-01-01";

        public static GalleryImageCollection GetGalleryImages(this ResourceGroupResource resourceGroupResource)
        {
            return resourceGroupResource.GetCachedClient(client => new GalleryImageCollection(client, resourceGroupResource.Id));
        }

        public static async Task<Response<GalleryImageResource>> GetGalleryImageAsync(this ResourceGroupResource resourceGroupResource, string galleryImageName, CancellationToken cancellationToken = default)
        {
            var result = await resourceGroupResource.GetGalleryImages().GetCoreAsync(galleryImageName, false, cancellationToken).ConfigureAwait(false);
            return Response.FromValue(result.Value, result.GetRawResponse());
        }
    }

    public class GalleryImageCollection : ArmCollection
    {
        internal GalleryImageCollection(ArmClient client, ResourceIdentifier id) : base(client, id)
        {
        }

        /// <summary>
        /// waitUntil is ignored: one PUT is sent and its answer is returned as a completed
        /// operation. Given WaitUntil.Completed, the SDK polls until the long-running operation
        /// ends, so the data here can still show a provisioning under way.
        /// </summary>
        public virtual async Task<ArmOperation<GalleryImageResource>> CreateOrUpdateAsync(WaitUntil waitUntil, string galleryImageName, GalleryImageData data, CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrEmpty(galleryImageName);
            ArgumentNullException.ThrowIfNull(data);
            Response response = await ArmRest.SendAsync(Pipeline, Endpoint, RequestMethod.Put, GetPath(galleryImageName, true), HciExtensions.ApiVersion, data.ToJson(), cancellationToken).ConfigureAwait(false);
            return new CompletedArmOperation<GalleryImageResource>(CreateResource(galleryImageName, response), response);
        }

        public virtual async Task<NullableResponse<GalleryImageResource>> GetIfExistsAsync(string galleryImageName, CancellationToken cancellationToken = default)
        {
            return await GetCoreAsync(galleryImageName, true, cancellationToken).ConfigureAwait(false);
        }

        // GET of one image: a 404 throws RequestFailedException unless allowNotFound, then the answer has no value.
        internal async Task<NullableResponse<GalleryImageResource>> GetCoreAsync(string galleryImageName, bool allowNotFound, CancellationToken cancellationToken)
        {
            ArgumentException.ThrowIfNullOrEmpty(galleryImageName);
            Response response = await ArmRest.SendAsync(Pipeline, Endpoint, RequestMethod.Get, GetPath(galleryImageName, true), HciExtensions.ApiVersion, null, cancellationToken, allowNotFound: allowNotFound).ConfigureAwait(false);
            bool found = response.Status != 404;
            return new ArmNullableResponse<GalleryImageResource>(found ? CreateResource(galleryImageName, response) : null, found, response);
        }

        private string GetPath(string galleryImageName, bool escape)
        {
            return Id + "/providers/Microsoft.AzureStackHCI/galleryImages/" + (escape ? Uri.EscapeDataString(galleryImageName) : galleryImageName);
        }

        private GalleryImageResource CreateResource(string galleryImageName, Response response)
        {
            var data = GalleryImageData.FromJson(ArmRest.ParseBody(response));
            return new GalleryImageResource(Client, data.Id ?? new ResourceIdentifier(GetPath(galleryImageName, false)), data);
        }
    }

    public class GalleryImageResource : ArmResource
    {
        private readonly GalleryImageData _data;

        internal GalleryImageResource(ArmClient client, ResourceIdentifier id, GalleryImageData data) : base(client, id)
        {
            _data = data;
        }

        public virtual bool HasData => _data != null;

        public virtual GalleryImageData Data => _data ?? throw new InvalidOperationException("No data: call GetAsync first.");

        /// <summary>
        /// waitUntil is ignored here too, and the DELETE's answer counts as completion, where the
        /// SDK polls the long-running delete.
        /// </summary>
        public virtual async Task<ArmOperation> DeleteAsync(WaitUntil waitUntil, CancellationToken cancellationToken = default)
        {
            Response response = await ArmRest.SendAsync(Pipeline, Endpoint, RequestMethod.Delete, Id.ToString(), HciExtensions.ApiVersion, null, cancellationToken).ConfigureAwait(false);
            return new CompletedArmOperation(response);
        }
    }
}
