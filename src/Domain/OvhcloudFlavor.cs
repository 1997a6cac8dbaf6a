using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Domain;

/// <summary>
/// One flavor of VPS OVHcloud offers, as the API reports it for a project
/// in one region: its name, shape, and whether the project may order it
/// there.
/// </summary>
/// <param name="Id">The provider's identifier of the flavor.</param>
/// <param name="Name">The flavor's customer-facing name.</param>
/// <param name="Region">The region the flavor is offered in.</param>
/// <param name="OsType">
/// The operating-system family the flavor installs, as the API has it.
/// </param>
/// <param name="Vcpus">Virtual CPUs.</param>
/// <param name="RamGibibytes">
/// Memory in gibibytes, the unit the API reports in.
/// </param>
/// <param name="DiskGigabytes">
/// Disk in gigabytes, the unit the API reports in.
/// </param>
/// <param name="Available">
/// Whether the flavor is listed as orderable at all. Demand can still
/// empty it, which the quota reads.
/// </param>
/// <param name="Quota">
/// How many instances of this flavor the project may still start, with
/// no distinction between none left and none offered.
/// </param>
public sealed record OvhcloudFlavor(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("region")] string Region,
    [property: JsonPropertyName("osType")] string OsType,
    [property: JsonPropertyName("vcpus")] int Vcpus,
    [property: JsonPropertyName("ram")] long RamGibibytes,
    [property: JsonPropertyName("disk")] long DiskGigabytes,
    [property: JsonPropertyName("available")] bool Available,
    [property: JsonPropertyName("quota")] long Quota)
{
    // The unit factors, written once. OVHcloud reports memory in binary
    // units and disk in decimal ones.
    public const long BytesPerGibibyte = 1_073_741_824;
    /// <summary>
    /// For example, ram 4 gives 4 × 1,073,741,824 = 4,294,967,296 bytes, and disk 80 gives
    /// 80,000,000,000 bytes. The products are plain long multiplications. In an unchecked context,
    /// a size above about 8.59 billion gibibytes or 9.22 billion gigabytes wraps rather than
    /// throwing.
    /// </summary>
    public const long BytesPerGigabyte = 1_000_000_000;

    /// <summary>
    /// Memory converted to bytes, the unit the plugin service's flavor
    /// value carries.
    /// </summary>
    [JsonIgnore]
    public long MemoryBytes
        => RamGibibytes * BytesPerGibibyte;

    /// <summary>
    /// Disk converted to bytes, the unit the plugin service's flavor
    /// value carries.
    /// </summary>
    [JsonIgnore]
    public long DiskBytes
        => DiskGigabytes * BytesPerGigabyte;

    /// <summary>
    /// Whether the flavor may be ordered at all: listed as orderable and
    /// with room left.
    /// </summary>
    [JsonIgnore]
    public bool CanOrder
        => Available && Quota > 0;
}
