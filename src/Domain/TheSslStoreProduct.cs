namespace Renrelia.Hostpanel.Plugins.TheSslStore.Domain;

/// <summary>
/// A certificate product as TheSSLStore sells it: one identity and one level,
/// with the validity tiers it is quoted for.
/// </summary>
public sealed record TheSslStoreProduct(
    string Code,
    string Name,
    int ProductType,
    bool IsWildcard,
    bool IsSanEnabled,
    IReadOnlyList<TheSslStorePrice> Prices);
