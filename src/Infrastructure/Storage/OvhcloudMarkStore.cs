using Renrelia.Hostpanel.Plugins.Ovhcloud.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Domain;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Domain.Enums;
using Hostpanel.Sdk.Plugins.Store;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Infrastructure.Storage;

/// <summary>
/// Keeps per-instance markers in the plugin store, one key per <see cref="OvhcloudMark"/>.
/// The domain builds each key; this class only sets, reads and removes them.
/// </summary>
internal sealed class OvhcloudMarkStore(IPluginStore store) : IOvhcloudMarks
{
    /// <inheritdoc cref="IOvhcloudMarks.IsSetAsync" />
    public async Task<bool> IsSetAsync(string id, OvhcloudMark mark, CancellationToken ct)
    {
        // Any stored value counts as set, not only the one SetAsync writes.
        return await store.GetAsync(OvhcloudMarkKeys.For(id, mark), ct) is not null;
    }

    /// <inheritdoc cref="IOvhcloudMarks.SetAsync" />
    public async Task SetAsync(string id, OvhcloudMark mark, bool present, CancellationToken ct)
    {
        string key = OvhcloudMarkKeys.For(id, mark);
        if (present)
        {
            await store.SetAsync(key, OvhcloudMarkKeys.SetValue, ct);
            return;
        }

        await store.RemoveAsync(key, ct);
    }

    /// <inheritdoc cref="IOvhcloudMarks.ClearAsync" />
    public async Task ClearAsync(string id, CancellationToken ct)
    {
        // This walks every value the enum defines, so a new mark is cleared here too. Removals run
        // one by one, so a failure midway leaves later marks in place.
        foreach (OvhcloudMark mark in Enum.GetValues<OvhcloudMark>())
        {
            await store.RemoveAsync(OvhcloudMarkKeys.For(id, mark), ct);
        }
    }
}
