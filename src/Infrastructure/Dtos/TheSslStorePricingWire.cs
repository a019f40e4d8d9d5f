/*
 * One price point of a product: a term in months and its price, copied into a domain price by
 * ToProduct.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Infrastructure.Dtos;

internal sealed class TheSslStorePricingWire
{
    [JsonPropertyName("NumberOfMonths")]
    public int NumberOfMonths { get; init; }

    [JsonPropertyName("Price")]
    public decimal Price { get; init; }
}
