/*
 * Product answer with wildcard and SAN flags and a price list. TheSslStoreWireMapper.ToProduct
 * copies it into the domain product but takes the product type from its caller and ignores the
 * ProductType field here.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Infrastructure.Dtos;

internal sealed class TheSslStoreProductWire : TheSslStoreAnswerWire
{
    [JsonPropertyName("ProductCode")]
    public string? ProductCode { get; init; }

    [JsonPropertyName("ProductName")]
    public string? ProductName { get; init; }

    [JsonPropertyName("ProductType")]
    public int ProductType { get; init; }

    [JsonPropertyName("isWlidcard")]
    public bool IsWildcard { get; init; }

    [JsonPropertyName("IsSanEnable")]
    public bool IsSanEnabled { get; init; }

    [JsonPropertyName("PricingInfo")]
    public List<TheSslStorePricingWire>? PricingInfo { get; init; }
}
