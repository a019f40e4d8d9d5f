namespace Renrelia.Hostpanel.Plugins.TheSslStore.Domain.Enums;

/// <summary>
/// The TheSSLStore deployment the plugin talks to.
/// </summary>
public enum TheSslStoreMode
{
    Sandbox,
    Live,
}
