// Stand-in for the hosting panel's SDK (Hostpanel.Sdk.Base): only what the plugin calls.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Hostpanel.Sdk.Base;

/// <summary>The base of a provisioning plugin: its logger and its own settings.</summary>
public abstract class ProvisioningProviderBase
{
    private readonly string _pluginId;
    private readonly IConfiguration _configuration;

    protected ProvisioningProviderBase(string pluginId, IConfiguration configuration, ILogger logger)
    {
        _pluginId = pluginId;
        _configuration = configuration;
        Logger = logger;
    }

    protected ILogger Logger { get; }

    /// <summary>The plugin's own setting <paramref name="key"/>, kept under its plugin id; null when unset.</summary>
    protected string? GetConfig(string key) => _configuration[$"{_pluginId}:{key}"];
}
