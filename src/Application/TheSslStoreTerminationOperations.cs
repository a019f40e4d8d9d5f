using Renrelia.Hostpanel.Plugins.TheSslStore.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.TheSslStore.Domain;
using Renrelia.Hostpanel.Plugins.TheSslStore.Domain.Enums;
using Renrelia.Hostpanel.Plugins.TheSslStore.Domain.Exceptions;

using Microsoft.Extensions.Logging;

using Hostpanel.Sdk.Plugins.Certificates;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Application;

/// <summary>
/// Ending a certificate service. TheSSLStore cannot cancel an order - what ends an unissued one is a
/// refund, applied for and then read back - and what ends an issued one is a revocation.
/// </summary>
internal sealed class TheSslStoreTerminationOperations
{
    private readonly ILogger _logger;

    public TheSslStoreTerminationOperations(ILogger logger)
    {
        _logger = logger;
    }

    public async Task<PanelActionResult> CancelAsync(
        ITheSslStoreApi api,
        ITheSslStoreOrderMap map,
        CertificateActionContext context,
        CancellationToken ct)
    {
        var orderId = TheSslStoreOrderReads.OrderIdOf(context.Service.ProvisioningRef);
        if (orderId is null)
            return PanelActionResult.NotFound();

        var lookup = await TheSslStoreOrderReads.ReadAsync(api, map, orderId, ct);
        if (lookup.Value is not { } order)
            return new PanelActionResult(lookup.Outcome, lookup.Reason);

        // Issued certificates are ended by revocation, so cancelling one is refused. Statuses that
        // already ended the order report AlreadyDone, and every other status goes on to the
        // refund.
        switch (TheSslStoreStatusWords.Read(order.MajorStatus))
        {
            case CertificateStatus.Issued:
                return PanelActionResult.Refused(PanelRefusalReason.AlreadyInProgress);

            case CertificateStatus.Cancelled or CertificateStatus.Revoked or CertificateStatus.Refunded
                or CertificateStatus.Replaced:
                return PanelActionResult.AlreadyDone();
        }

        return await RefundAsync(api, map, context, orderId, ct);
    }

    public async Task<PanelActionResult> RevokeAsync(
        ITheSslStoreApi api,
        ITheSslStoreOrderMap map,
        CertificateActionContext context,
        CancellationToken ct)
    {
        var orderId = TheSslStoreOrderReads.OrderIdOf(context.Service.ProvisioningRef);
        if (orderId is null)
            return PanelActionResult.NotFound();

        var lookup = await TheSslStoreOrderReads.ReadAsync(api, map, orderId, ct);
        if (lookup.Value is not { } order)
            return new PanelActionResult(lookup.Outcome, lookup.Reason);

        // Only an issued certificate can be revoked. An order already refunded, cancelled or
        // replaced is refused as AlreadyInProgress, and one not yet issued as NotRequestable.
        switch (TheSslStoreStatusWords.Read(order.MajorStatus))
        {
            case CertificateStatus.Issued:
                break;

            case CertificateStatus.Revoked:
                return PanelActionResult.AlreadyDone();

            case CertificateStatus.Refunded or CertificateStatus.Cancelled or CertificateStatus.Replaced:
                return PanelActionResult.Refused(PanelRefusalReason.AlreadyInProgress);

            default:
                return PanelActionResult.Refused(PanelRefusalReason.NotRequestable);
        }

        // One revocation is requested per order; the mark is forgotten again when TheSSLStore refuses
        // it or the request fails.
        if (await map.IsRevokeRequestedAsync(orderId, ct))
            return PanelActionResult.Pending();

        // The mark is saved before the request, so a repeat call while it is in flight gets Pending
        // rather than a second revocation. A request that fails, its answer lost or unusable, drops
        // the mark, so a later call asks again rather than waiting on a revocation never made.
        await map.SaveRevokeAsync(orderId, ct);

        TheSslStoreResult<TheSslStoreOrder> request;
        try
        {
            request = await api.RequestRevokeAsync(orderId, ct);
        }
        catch (TheSslStoreApiException)
        {
            await map.ForgetRevokeAsync(orderId, ct);
            throw;
        }

        if (request.IsRefused)
        {
            await map.ForgetRevokeAsync(orderId, ct);
            _logger.LogWarning("TheSSLStore refused the revocation of service {ServiceId}.", context.Service.ServiceId);
            return PanelActionResult.Refused(PanelRefusalReason.AlreadyInProgress);
        }

        return PanelActionResult.Pending();
    }

    /// <summary>
    /// Applies for the order's refund, or reads back the one already applied for. A confirmed mark
    /// reads the recorded refund; an unconfirmed mark first looks for a refund that reached
    /// TheSSLStore before asking again; no mark at all marks the refund pending and asks for it.
    /// </summary>
    private async Task<PanelActionResult> RefundAsync(
        ITheSslStoreApi api,
        ITheSslStoreOrderMap map,
        CertificateActionContext context,
        string orderId,
        CancellationToken ct)
    {
        // The refund mark has three states: absent, pending without an id, or confirmed with
        // TheSSLStore's refund request id.
        var mark = await map.FindRefundAsync(orderId, ct);
        if (mark is not null && mark.IsConfirmed)
        {
            var found = await api.GetRefundAsync(orderId, mark.RefundRequestId, ct);
            if (found.Value is not { } recorded)
            {
                _logger.LogWarning(
                    "TheSSLStore refused the refund status of service {ServiceId}.", context.Service.ServiceId);
                return PanelActionResult.Refused(PanelRefusalReason.AlreadyInProgress);
            }

            // An approved refund ends the order. Until then the cancellation stays Pending and a
            // later call reads it again.
            return recorded.IsApproved ? PanelActionResult.AlreadyDone() : PanelActionResult.Pending();
        }

        if (mark is not null)
        {
            // A pending mark may belong to a request that reached TheSSLStore without its answer
            // being saved; such a refund is read and remembered instead of being asked for again.
            var earlier = await api.GetRefundAsync(orderId, null, ct);
            // When no earlier refund is found, the mark stays pending and the refund is asked for
            // below.
            if (earlier.Value is { } former)
            {
                await map.SaveRefundAsync(orderId, former.RefundRequestId, ct);
                return former.IsApproved ? PanelActionResult.AlreadyDone() : PanelActionResult.Pending();
            }
        }
        else
            await map.MarkRefundPendingAsync(orderId, ct);

        // The pending mark is in place before this request, so if its answer is lost the next call
        // finds the refund by lookup instead of asking twice.
        var request = await api.RequestRefundAsync(orderId, context.Reason, ct);
        if (request.Value is not { } refund)
        {
            // The refund was refused, so the pending mark is forgotten.
            await map.ForgetRefundAsync(orderId, ct);
            _logger.LogWarning("TheSSLStore refused the refund request of service {ServiceId}.", context.Service.ServiceId);
            return PanelActionResult.Refused(PanelRefusalReason.AlreadyInProgress);
        }

        await map.SaveRefundAsync(orderId, refund.RefundRequestId, ct);

        // Done here, unlike AlreadyDone above, means this call's own request was approved at once.
        return refund.IsApproved ? PanelActionResult.Done() : PanelActionResult.Pending();
    }
}
