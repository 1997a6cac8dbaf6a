using Renrelia.Hostpanel.Plugins.Ovhcloud.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Application.Interfaces;

/// <summary>The per-instance marks the plugin keeps in the panel's store.</summary>
internal interface IOvhcloudMarks
{
    /// <summary>Whether the mark is set on the instance.</summary>
    Task<bool> IsSetAsync(string id, OvhcloudMark mark, CancellationToken ct);

    /// <summary>Sets the mark when <paramref name="present"/> is true, and removes it otherwise.</summary>
    Task SetAsync(string id, OvhcloudMark mark, bool present, CancellationToken ct);

    /// <summary>Removes every mark of the instance.</summary>
    Task ClearAsync(string id, CancellationToken ct);
}
