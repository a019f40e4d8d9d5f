/*
 * One request shape for calls that identify an existing order, by CustomOrderID and/or
 * TheSSLStoreOrderID; the refund fields can stay null in calls that do not use them.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Infrastructure.Dtos;

internal sealed class TheSslStoreOrderLookupWire
{
    [JsonPropertyName("AuthRequest")]
    public TheSslStoreAuthRequestWire? AuthRequest { get; init; }

    [JsonPropertyName("CustomOrderID")]
    public string? CustomOrderId { get; init; }

    [JsonPropertyName("TheSSLStoreOrderID")]
    public string? TheSslStoreOrderId { get; init; }

    [JsonPropertyName("RefundReason")]
    public string? RefundReason { get; init; }

    [JsonPropertyName("RefundRequestID")]
    public string? RefundRequestId { get; init; }
}
