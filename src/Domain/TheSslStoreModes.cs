using Renrelia.Hostpanel.Plugins.TheSslStore.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Domain;

/// <summary>
/// The words the Mode setting stores for the two deployments, and how a setting is read.
/// </summary>
public static class TheSslStoreModes
{
    /// <summary>The value that selects the sandbox deployment; what an unset setting means too.</summary>
    public const string Sandbox = "sandbox";

    /// <summary>The value that selects the live deployment.</summary>
    public const string Live = "live";

    /// <summary>The deployment a setting names, or <c>null</c> where it names neither.</summary>
    /// <remarks>
    /// An unset or blank setting is the sandbox rather than no deployment. The value is trimmed and then
    /// compared exactly.
    /// </remarks>
    public static TheSslStoreMode? Parse(string? setting)
    {
        var value = setting?.Trim();

        // An unset or blank setting resolves to sandbox, never to live.
        if (string.IsNullOrEmpty(value))
        {
            return TheSslStoreMode.Sandbox;
        }

        // The comparison is case-sensitive after trimming: " live " selects live, but "Live" gives
        // null rather than either deployment.
        return value switch
        {
            Sandbox => TheSslStoreMode.Sandbox,
            Live => TheSslStoreMode.Live,
            _ => null,
        };
    }
}
