using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Infrastructure.Dtos;

/// <summary>Represents the noVNC console URL returned by the vnc action.</summary>
/// <param name="Type">The console protocol type (e.g. novnc).</param>
/// <param name="Url">The URL to open the noVNC console.</param>
internal sealed record OvhcloudVncWire(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("url")] string Url)
{
    /// <summary>
    /// Overrides the record's member list so ToString, and any log of this record, shows Url as ***
    /// instead of the console link.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("Type = ").Append(Type).Append(", Url = ").Append("***");
        return true;
    }
}
