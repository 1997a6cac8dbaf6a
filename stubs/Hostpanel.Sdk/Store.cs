// Stand-in for the Hostpanel panel's plugin SDK, which no registry serves: the plugin store, and an
// in-memory one the example and tests hand the plugin in the panel's place.
using System.Collections.Concurrent;

namespace Hostpanel.Sdk.Plugins.Store;

/// <summary>The panel's key-value store for a plugin's own marks.</summary>
public interface IPluginStore
{
    /// <summary>The value under the key, or null when none is stored.</summary>
    Task<string?> GetAsync(string key, CancellationToken ct);

    /// <summary>Stores the value under the key.</summary>
    Task SetAsync(string key, string value, CancellationToken ct);

    /// <summary>Removes the key, if it is stored.</summary>
    Task RemoveAsync(string key, CancellationToken ct);
}

/// <summary>A plugin store held in memory.</summary>
public sealed class InMemoryPluginStore : IPluginStore
{
    private readonly ConcurrentDictionary<string, string> _values = new(StringComparer.Ordinal);

    public Task<string?> GetAsync(string key, CancellationToken ct) =>
        Task.FromResult(_values.TryGetValue(key, out var value) ? value : null);

    public Task SetAsync(string key, string value, CancellationToken ct)
    {
        _values[key] = value;
        return Task.CompletedTask;
    }

    public Task RemoveAsync(string key, CancellationToken ct)
    {
        _values.TryRemove(key, out _);
        return Task.CompletedTask;
    }
}
