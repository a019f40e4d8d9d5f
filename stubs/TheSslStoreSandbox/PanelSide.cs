// Stand-in for the panel's side of the plugin, for the example and the tests: a transport whose
// clients send to the TheSSLStore API stand-in in process, and an in-memory plugin store.
using System.Collections.Concurrent;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Store;

namespace TheSslStoreSandbox;

/// <summary>Hands out clients over the given handler, which outlives them.</summary>
public sealed class SandboxPanelTransport(HttpMessageHandler api) : IPanelTransport
{
    public HttpClient CreateClient() => new(api, disposeHandler: false);
}

/// <summary>The plugin store, kept in memory for the life of the instance.</summary>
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
