/*
 * Fetches an issued certificate and asks TheSSLStore to reissue one. Both methods take the order
 * id from the service's provisioning reference, read the order through
 * TheSslStoreOrderReads.ReadAsync and refuse unless its major status reads as Issued, so the API
 * download or reissue is only called for an issued order. Download turns the answered blocks into
 * one bundle; reissue first validates the request, then records in the order map any new id the
 * answer carries. The logger is the only state the class keeps.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Hostpanel.Sdk.Plugins.Certificates;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Renrelia.Hostpanel.Plugins.TheSslStore.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.TheSslStore.Domain;
using Renrelia.Hostpanel.Plugins.TheSslStore.Domain.Enums;
using Renrelia.Hostpanel.Plugins.TheSslStore.Domain.Exceptions;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Application;

/// <summary>
/// Downloads an issued certificate and reissues one.
/// </summary>
internal sealed class TheSslStoreCertificateOperations
{
    /// <summary>
    /// Operation name carried by the exception raised when the downloaded blocks do not build a
    /// certificate.
    /// </summary>
    private const string DownloadOperation = "download";
    /// <summary>
    /// Compared ordinally, so "*.example.org" counts as wildcard while "example.org" or
    /// "*example.org" does not.
    /// </summary>
    private const string WildcardPrefix = "*.";

    private readonly ILogger _logger;

    public TheSslStoreCertificateOperations(ILogger logger)
    {
        _logger = logger;
    }

    public async Task<ValueResult<IssuedCertificate, PanelRefusalReason>> DownloadAsync(
        ITheSslStoreApi api,
        ITheSslStoreOrderMap map,
        PanelService service,
        CancellationToken ct)
    {
        // OrderIdOf trims the reference; a null or blank one yields NotFound before any API call.
        var orderId = TheSslStoreOrderReads.OrderIdOf(service.ProvisioningRef);
        if (orderId is null)
            return ValueResult<IssuedCertificate, PanelRefusalReason>.NotFound();

        var read = await TheSslStoreOrderReads.ReadAsync(api, map, orderId, ct);
        if (read.Value is not { } order)
            return new ValueResult<IssuedCertificate, PanelRefusalReason>(read.Outcome, null, read.Reason);

        // Any status word other than Issued, including one that is unrecognised, is refused here.
        if (TheSslStoreStatusWords.Read(order.MajorStatus) != CertificateStatus.Issued)
            return ValueResult<IssuedCertificate, PanelRefusalReason>.Refused(
                PanelRefusalReason.CertificateNotIssued);

        // A null Value means the API refused the download.
        var blocks = (await api.DownloadAsync(orderId, ct)).Value;
        if (blocks is null)
        {
            _logger.LogWarning(
                "TheSSLStore refused the download of service {ServiceId}.", service.ServiceId);
            return ValueResult<IssuedCertificate, PanelRefusalReason>.Refused(
                PanelRefusalReason.PanelRejected);
        }

        // The private key block is only logged here; the blocks go to Build unchanged.
        if (blocks.Any(TheSslStoreRequestChecks.HoldsPrivateKey))
            _logger.LogWarning(
                "TheSSLStore answered a private key block in the download of service {ServiceId}; it was ignored.",
                service.ServiceId);

        // A null bundle is raised as an Unexpected API failure rather than returned as a refusal.
        var issued = TheSslStoreCertificateBundle.Build(blocks);
        if (issued is null)
            throw new TheSslStoreApiException(
                TheSslStoreApiFailureKind.Unexpected, DownloadOperation,
                "the download holds no single leaf certificate");

        return ValueResult<IssuedCertificate, PanelRefusalReason>.Done(issued);
    }

    public async Task<ValueResult<CertificateOrderState, PanelRefusalReason>> ReissueAsync(
        ITheSslStoreApi api,
        ITheSslStoreOrderMap map,
        CertificateReissueContext context,
        CancellationToken ct)
    {
        var orderId = TheSslStoreOrderReads.OrderIdOf(context.Service.ProvisioningRef);
        if (orderId is null)
            return ValueResult<CertificateOrderState, PanelRefusalReason>.NotFound();

        // The CSR, common name and validation method are checked before any API call, so a bad
        // request is refused without touching TheSSLStore.
        if (TheSslStoreRequestChecks.Check(context.CsrPem, context.CommonName, context.Dcv)
            is { } refusal)
            return ValueResult<CertificateOrderState, PanelRefusalReason>.Refused(refusal);

        var read = await TheSslStoreOrderReads.ReadAsync(api, map, orderId, ct);
        if (read.Value is not { } order)
            return new ValueResult<CertificateOrderState, PanelRefusalReason>(read.Outcome, null, read.Reason);

        if (TheSslStoreStatusWords.Read(order.MajorStatus) != CertificateStatus.Issued)
            return ValueResult<CertificateOrderState, PanelRefusalReason>.Refused(
                PanelRefusalReason.CertificateNotIssued);

        // The flag is derived from the requested common name only, not from the existing order.
        var wildcard = context.CommonName.StartsWith(WildcardPrefix, StringComparison.Ordinal);
        var answered = await api.ReissueAsync(orderId, context, wildcard, ct);
        if (answered.Value is not { } answer)
        {
            _logger.LogWarning(
                "TheSSLStore refused the reissue of service {ServiceId}.", context.Service.ServiceId);
            return ValueResult<CertificateOrderState, PanelRefusalReason>.Refused(
                PanelRefusalReason.PanelRejected);
        }

        // TheSSLStore answers a different id when the reissue superseded the previous
        // certificate; the order is found by that id from here on.
        var answeredId = TheSslStoreOrderReads.OrderIdOf(answer.OrderId) ?? orderId;
        // Only a changed id is remembered; a blank answered id trims to null and falls back to
        // orderId, so nothing is written to the map.
        if (!string.Equals(answeredId, orderId, StringComparison.Ordinal))
            await map.RememberOrderAsync(answeredId, ct);

        // The returned state carries the id in effect after the reissue, which is the new one when
        // TheSSLStore changed it.
        return ValueResult<CertificateOrderState, PanelRefusalReason>.Done(
            TheSslStoreOrderStates.Build(answeredId, answer));
    }
}
