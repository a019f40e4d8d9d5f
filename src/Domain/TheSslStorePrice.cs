namespace Renrelia.Hostpanel.Plugins.TheSslStore.Domain;

/// <summary>
/// One validity tier a certificate is sold for, with the price TheSSLStore
/// quoted for it.
/// </summary>
public sealed record TheSslStorePrice(int Months, decimal Price);
