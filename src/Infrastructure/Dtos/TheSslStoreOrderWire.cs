/*
 * Order answer from the remote API. TheSslStoreWireMapper.ToOrder copies the ids, the major
 * status, the names and the validation details into the domain order, while ToRefund reads only
 * the refund fields. Every string may be null, and ToOrder passes nulls through.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Infrastructure.Dtos;

internal sealed class TheSslStoreOrderWire : TheSslStoreAnswerWire
{
    [JsonPropertyName("TheSSLStoreOrderID")]
    public string? TheSslStoreOrderId { get; init; }

    [JsonPropertyName("CustomOrderID")]
    public string? CustomOrderId { get; init; }

    [JsonPropertyName("OrderStatus")]
    public TheSslStoreOrderStatusWire? OrderStatus { get; init; }

    [JsonPropertyName("CommonName")]
    public string? CommonName { get; init; }

    [JsonPropertyName("DNSNames")]
    public string? DnsNames { get; init; }

    [JsonPropertyName("ApproverEmail")]
    public string? ApproverEmail { get; init; }

    /// <summary>
    /// The file and CNAME validation fields pass to the domain order unchanged; ToOrder does not
    /// check them against the validation method that was requested.
    /// </summary>
    [JsonPropertyName("AuthFileName")]
    public string? AuthFileName { get; init; }

    [JsonPropertyName("AuthFileContent")]
    public string? AuthFileContent { get; init; }

    [JsonPropertyName("CNAMEAuthName")]
    public string? CnameAuthName { get; init; }

    [JsonPropertyName("CNAMEAuthValue")]
    public string? CnameAuthValue { get; init; }

    /// <summary>
    /// ToRefund trims this id and treats null, empty or whitespace-only as no refund request.
    /// </summary>
    [JsonPropertyName("RefundRequestID")]
    public string? RefundRequestId { get; init; }

    [JsonPropertyName("isRefundApproved")]
    public bool IsRefundApproved { get; init; }
}
