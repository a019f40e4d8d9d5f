// Stand-in for the hosting panel's SDK (Hostpanel.Sdk.Plugins.Store): only what the plugin calls.
namespace Hostpanel.Sdk.Plugins.Store;

/// <summary>The panel's key-value store of a plugin.</summary>
public interface IPluginStore
{
    Task<string?> GetAsync(string key, CancellationToken ct);

    Task SetAsync(string key, string value, CancellationToken ct);

    Task RemoveAsync(string key, CancellationToken ct);
}
