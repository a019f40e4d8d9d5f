/*
 * Request body for reissuing an existing order, built by TheSslStoreWireMapper.ToReissue. Unlike
 * the new-order body, DNS names go as a list of strings, and SAN changes can be described as
 * old/new pairs.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Infrastructure.Dtos;

internal sealed class TheSslStoreReissueWire
{
    [JsonPropertyName("AuthRequest")]
    public TheSslStoreAuthRequestWire? AuthRequest { get; init; }

    [JsonPropertyName("TheSSLStoreOrderID")]
    public string TheSslStoreOrderId { get; init; } = string.Empty;

    [JsonPropertyName("CSR")]
    public string Csr { get; init; } = string.Empty;

    [JsonPropertyName("WebServerType")]
    public string WebServerType { get; init; } = string.Empty;

    /// <summary>
    /// A list here, not the comma-joined string of the new-order body; ToReissue copies the SANs in
    /// order and may send an empty list.
    /// </summary>
    [JsonPropertyName("DNSNames")]
    public List<string> DnsNames { get; init; } = [];

    /// <summary>
    /// ToReissue does not set this, so it is sent as an empty string.
    /// </summary>
    [JsonPropertyName("SpecialInstructions")]
    public string SpecialInstructions { get; init; } = string.Empty;

    /// <summary>
    /// ToReissue does not set this, so a reissue always goes out with false.
    /// </summary>
    [JsonPropertyName("isRenewalOrder")]
    public bool IsRenewalOrder { get; init; }

    [JsonPropertyName("isWildCard")]
    public bool IsWildcard { get; init; }

    /// <summary>
    /// Set only for email validation, to the approver address for the reissue's common name.
    /// </summary>
    [JsonPropertyName("ReissueEmail")]
    public string? ReissueEmail { get; init; }

    /// <summary>
    /// The three SAN change lists default to empty and ToReissue never fills them, so they stay
    /// empty in every body it builds.
    /// </summary>
    [JsonPropertyName("EditSAN")]
    public List<TheSslStoreSanPairWire> EditSan { get; init; } = [];

    [JsonPropertyName("DeleteSAN")]
    public List<TheSslStoreSanPairWire> DeleteSan { get; init; } = [];

    [JsonPropertyName("AddSAN")]
    public List<TheSslStoreSanPairWire> AddSan { get; init; } = [];

    [JsonPropertyName("FileAuthDVIndicator")]
    public bool FileAuthDvIndicator { get; init; }

    [JsonPropertyName("CNAMEAuthDVIndicator")]
    public bool CnameAuthDvIndicator { get; init; }
}

/// <summary>
/// One SAN change for EditSAN, DeleteSAN or AddSAN, as an old and a new value, both empty by
/// default.
/// </summary>
internal sealed class TheSslStoreSanPairWire
{
    [JsonPropertyName("OldValue")]
    public string OldValue { get; init; } = string.Empty;

    [JsonPropertyName("NewValue")]
    public string NewValue { get; init; } = string.Empty;
}
