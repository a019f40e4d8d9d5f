/*
 * Request body for placing a certificate order, built by TheSslStoreWireMapper.ToNewOrder from the
 * panel's order context and a credential block. Validation is chosen through ApproverEmail and the
 * two indicator flags, and organization data is present only when the order carries an
 * organization.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Infrastructure.Dtos;

internal sealed class TheSslStoreNewOrderWire
{
    [JsonPropertyName("AuthRequest")]
    public TheSslStoreAuthRequestWire? AuthRequest { get; init; }

    [JsonPropertyName("ProductCode")]
    public string ProductCode { get; init; } = string.Empty;

    /// <summary>
    /// Holds the panel's service reference, which ties the remote order to the panel service it was
    /// placed for.
    /// </summary>
    [JsonPropertyName("CustomOrderID")]
    public string CustomOrderId { get; init; } = string.Empty;

    [JsonPropertyName("ValidityPeriod")]
    public int ValidityPeriod { get; init; }

    /// <summary>
    /// ToNewOrder always sets 1 here.
    /// </summary>
    [JsonPropertyName("ServerCount")]
    public int ServerCount { get; init; }

    [JsonPropertyName("CSR")]
    public string Csr { get; init; } = string.Empty;

    [JsonPropertyName("DomainName")]
    public string DomainName { get; init; } = string.Empty;

    [JsonPropertyName("WebServerType")]
    public string WebServerType { get; init; } = string.Empty;

    /// <summary>
    /// A single comma-separated string, e.g. "a.example,b.example"; ToNewOrder leaves it null when
    /// the order has no SANs.
    /// </summary>
    [JsonPropertyName("DNSNames")]
    public string? DnsNames { get; init; }

    /// <summary>
    /// ToNewOrder sets this true exactly when it also sets RelatedOrderId, the order being renewed.
    /// </summary>
    [JsonPropertyName("isRenewalOrder")]
    public bool IsRenewalOrder { get; init; }

    [JsonPropertyName("RelatedTheSSLStoreOrderID")]
    public string? RelatedOrderId { get; init; }

    /// <summary>
    /// Set only for email validation, to the approver address computed for the common name.
    /// </summary>
    [JsonPropertyName("ApproverEmail")]
    public string? ApproverEmail { get; init; }

    /// <summary>
    /// For email validation both indicators stay false; file validation sets only
    /// FileAuthDvIndicator and DNS validation only CnameAuthDvIndicator.
    /// </summary>
    [JsonPropertyName("FileAuthDVIndicator")]
    public bool FileAuthDvIndicator { get; init; }

    [JsonPropertyName("CNAMEAuthDVIndicator")]
    public bool CnameAuthDvIndicator { get; init; }

    [JsonPropertyName("OrganisationInfo")]
    public TheSslStoreOrganizationInfoWire? OrganisationInfo { get; init; }

    [JsonPropertyName("AdminContact")]
    public TheSslStoreContactWire? AdminContact { get; init; }

    [JsonPropertyName("TechnicalContact")]
    public TheSslStoreContactWire? TechnicalContact { get; init; }
}
