/*
 * Product lookup request carrying credentials, a product code (empty by default) and a numeric
 * product type.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Infrastructure.Dtos;

internal sealed class TheSslStoreProductQueryWire
{
    [JsonPropertyName("AuthRequest")]
    public TheSslStoreAuthRequestWire? AuthRequest { get; init; }

    [JsonPropertyName("ProductCode")]
    public string ProductCode { get; init; } = string.Empty;

    [JsonPropertyName("ProductType")]
    public int ProductType { get; init; }
}
