// Stands in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only the
// members the Slack plug-in calls.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Hostpanel.Sdk.Plugins.Store;

/// <summary>The plug-in's own key/value scope, which the host hands in.</summary>
public interface IPluginStore
{
    /// <summary>The value under <paramref name="key"/>, or null when there is none.</summary>
    Task<string?> GetAsync(string key, CancellationToken ct);

    /// <summary>Adds the key only when it is absent; false when it was already there.</summary>
    Task<bool> TryAddAsync(string key, string value, CancellationToken ct);

    Task RemoveAsync(string key, CancellationToken ct);
}

/// <summary>The store could not be used.</summary>
public sealed class PluginStoreException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>A store kept in memory for the life of the host.</summary>
public sealed class InMemoryPluginStore : IPluginStore
{
    readonly ConcurrentDictionary<string, string> _values = new(StringComparer.Ordinal);

    public Task<string?> GetAsync(string key, CancellationToken ct)
        => Task.FromResult(_values.TryGetValue(key, out var value) ? value : null);

    public Task<bool> TryAddAsync(string key, string value, CancellationToken ct)
        => Task.FromResult(_values.TryAdd(key, value));

    public Task RemoveAsync(string key, CancellationToken ct)
    {
        _values.TryRemove(key, out _);
        return Task.CompletedTask;
    }
}
