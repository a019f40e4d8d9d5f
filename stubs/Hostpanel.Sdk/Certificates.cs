// Stand-in for the hosting panel's SDK (Hostpanel.Sdk.Plugins.Certificates): only what the plugin calls.
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;

namespace Hostpanel.Sdk.Plugins.Certificates;

/// <summary>The calls the panel makes on a certificate provisioning plugin.</summary>
public interface IProvisioningCertificatePlugin
{
    Task<ValueResult<IReadOnlyList<CertificateProduct>, PanelRefusalReason>> ListProductsAsync(CertificateCatalogContext context, CancellationToken ct);

    Task<PanelConnectionTestResult> TestServerConnectionAsync(PanelTestConnectionContext context, CancellationToken ct);

    Task<ValueResult<CertificateOrderState, PanelRefusalReason>> OrderAsync(CertificateOrderContext context, CancellationToken ct);

    Task<ValueResult<CertificateOrderState, PanelRefusalReason>> FindOrderAsync(CertificateFindContext context, CancellationToken ct);

    Task<ValueResult<CertificateOrderState, PanelRefusalReason>> GetStatusAsync(PanelAccountContext context, CancellationToken ct);

    Task<ValueResult<IssuedCertificate, PanelRefusalReason>> DownloadAsync(PanelAccountContext context, CancellationToken ct);

    Task<ValueResult<CertificateOrderState, PanelRefusalReason>> ReissueAsync(CertificateReissueContext context, CancellationToken ct);

    Task<ValueResult<CertificateOrderState, PanelRefusalReason>> RenewAsync(CertificateRenewContext context, CancellationToken ct);

    Task<PanelActionResult> CancelAsync(CertificateActionContext context, CancellationToken ct);

    Task<PanelActionResult> RevokeAsync(CertificateActionContext context, CancellationToken ct);
}

public sealed record CertificateCatalogContext(PanelServerConnection Server);

public sealed record CertificateOrderContext(
    PanelServerConnection Server,
    PanelService Service,
    string ServiceReference,
    string ProductId,
    int TermMonths,
    string CsrPem,
    string CommonName,
    CertificateDcvChoice Dcv,
    IReadOnlyList<string> Sans,
    CertificateOrganizationContact? Organization = null);

public sealed record CertificateFindContext(PanelServerConnection Server, string ServiceReference);

public sealed record CertificateReissueContext(
    PanelServerConnection Server,
    PanelService Service,
    string CsrPem,
    string CommonName,
    CertificateDcvChoice Dcv,
    IReadOnlyList<string> Sans);

/// <summary>A renewal: the new order, and the reference the plugin kept for the previous one.</summary>
public sealed record CertificateRenewContext(string? PreviousProvisioningRef, CertificateOrderContext Order);

public sealed record CertificateActionContext(PanelServerConnection Server, PanelService Service, string Reason);

/// <summary>How control of the names is shown; for email, the approver address of each name.</summary>
public sealed record CertificateDcvChoice(CertificateDcvMethod Method, IReadOnlyDictionary<string, string>? ApproverEmails = null)
{
    public string? ApproverEmailFor(string name) => ApproverEmails?.GetValueOrDefault(name);
}

/// <summary>The organisation details of an OV or EV order, with its contact.</summary>
public sealed record CertificateOrganizationContact(
    string OrganizationName,
    string AddressLine,
    string City,
    string Region,
    string PostalCode,
    string CountryCode,
    string Phone,
    string ContactName,
    string ContactEmail,
    string ContactPhone,
    string? GivenName = null,
    string? FamilyName = null);

public sealed record CertificateProduct(
    string Code,
    string Name,
    CertificateValidationLevel Level,
    CertificateCoverage Coverage,
    int SanBudget,
    IReadOnlyList<int> TermsMonths)
{
    public decimal? Cost { get; init; }

    public string? Currency { get; init; }
}

public sealed record CertificateOrderState(
    string ProvisioningRef,
    CertificateStatus Status,
    IReadOnlyList<CertificateValidationStep> Steps);

/// <summary>One name's validation, with what there is to publish for its method.</summary>
public sealed record CertificateValidationStep(
    string? DnsName,
    CertificateDcvMethod Method,
    CertificateValidationStepStatus Status)
{
    public string? HttpUrl { get; init; }

    public string? HttpContent { get; init; }

    public string? CnameHost { get; init; }

    public string? CnameTarget { get; init; }

    public string? ApproverEmail { get; init; }
}

public sealed record IssuedCertificate(
    string CertificatePem,
    string ChainPem,
    string SerialNumber,
    DateTimeOffset NotBefore,
    DateTimeOffset NotAfter);
