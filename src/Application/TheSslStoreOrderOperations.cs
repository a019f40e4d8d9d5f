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
/// Orders a certificate and follows the order up to the answer.
///
/// TheSSLStore has no idempotency key, so a repeated order would buy twice. Before the
/// order is sent the service reference is marked in the order map; a retry reads the map
/// and asks whether TheSSLStore already holds an order under that reference, and only
/// places a new one when it does not. The placement and the mark cannot be one atomic
/// step: a process that dies between them is recovered by the find lookup, which searches
/// TheSSLStore by the same reference; an order placed under a different reference
/// altogether is the only case left standing.
/// </summary>
internal sealed class TheSslStoreOrderOperations
{
    private readonly ILogger _logger;

    public TheSslStoreOrderOperations(ILogger logger)
    {
        _logger = logger;
    }

    public async Task<ValueResult<CertificateOrderState, PanelRefusalReason>> OrderAsync(
        ITheSslStoreApi api,
        ITheSslStoreOrderMap map,
        CertificateOrderContext context,
        string? renewalOf,
        CancellationToken ct)
    {
        // Bad input is refused before the map or TheSSLStore is touched, so no mark is left
        // behind.
        if (string.IsNullOrWhiteSpace(context.ServiceReference)
            || string.IsNullOrWhiteSpace(context.ProductId)
            || context.TermMonths <= 0)
            return ValueResult<CertificateOrderState, PanelRefusalReason>.Refused(
                PanelRefusalReason.ParameterInvalid);

        if (TheSslStoreRequestChecks.Check(context.CsrPem, context.CommonName, context.Dcv)
            is { } refusal)
            return ValueResult<CertificateOrderState, PanelRefusalReason>.Refused(refusal);

        // The map is read before anything is sent; this order of steps is what keeps a retry from
        // buying twice.
        var placed = await map.FindAsync(context.ServiceReference, ct);
        // A Placed entry with an id answers with the current state of that order and sends
        // nothing. A Placed entry without an id falls through to the search below.
        if (placed is { Stage: TheSslStoreOrderStage.Placed, OrderId: { } placedOrderId })
            return ValueResult<CertificateOrderState, PanelRefusalReason>.AlreadyDone(
                await StateOfAsync(api, placedOrderId, ct));

        // Placing means an earlier attempt may already have sent the order, so recovery only
        // searches and never sends.
        if (placed is { Stage: TheSslStoreOrderStage.Placing })
            return await RecoverAsync(api, map, context, ct);

        // Even with no mark, TheSSLStore is searched by reference first; an order found there is
        // adopted instead of bought again.
        var state = await AdoptAsync(api, map, context.ServiceReference, ct);
        if (state is not null)
        {
            _logger.LogInformation(
                "TheSSLStore already holds the order of service {ServiceId}; it is adopted, not sent again.",
                context.Service.ServiceId);
            return ValueResult<CertificateOrderState, PanelRefusalReason>.AlreadyDone(state);
        }

        // The mark must be written before the order is sent. If the process dies after sending,
        // the retry sees Placing and recovers instead of ordering again.
        await map.MarkPlacingAsync(context.ServiceReference, ct);
        var answered = await api.PlaceOrderAsync(context, renewalOf, ct);
        if (answered.Value is not { } order)
        {
            // A refusal is taken as no order placed, so the mark is dropped and a later retry may
            // order afresh.
            await map.ForgetAsync(context.ServiceReference, ct);
            _logger.LogWarning(
                "TheSSLStore refused the order of service {ServiceId}.", context.Service.ServiceId);
            return ValueResult<CertificateOrderState, PanelRefusalReason>.Refused(
                PanelRefusalReason.PanelRejected);
        }

        var orderId = TheSslStoreOrderReads.OrderIdOf(order.OrderId);
        if (orderId is null)
        {
            _logger.LogInformation(
                "TheSSLStore accepted the order of service {ServiceId} without an order id yet.",
                context.Service.ServiceId);
            // The mark stays Placing here, so a later call goes through recovery and adopts the
            // order by its reference once it carries an id.
            return Pending();
        }

        await map.MarkPlacedAsync(context.ServiceReference, orderId, ct);
        return ValueResult<CertificateOrderState, PanelRefusalReason>.Done(
            TheSslStoreOrderStates.Build(orderId, order));
    }

    public async Task<ValueResult<CertificateOrderState, PanelRefusalReason>> FindAsync(
        ITheSslStoreApi api,
        ITheSslStoreOrderMap map,
        CertificateFindContext context,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(context.ServiceReference))
            return ValueResult<CertificateOrderState, PanelRefusalReason>.NotFound();

        var placed = await map.FindAsync(context.ServiceReference, ct);
        // Only Placed and Placing entries are looked at; a service with no entry is answered as
        // not found without asking TheSSLStore.
        if (placed is { Stage: TheSslStoreOrderStage.Placed, OrderId: { } orderId })
            return ValueResult<CertificateOrderState, PanelRefusalReason>.Done(
                await StateOfAsync(api, orderId, ct));

        if (placed?.Stage != TheSslStoreOrderStage.Placing)
            return ValueResult<CertificateOrderState, PanelRefusalReason>.NotFound();

        var state = await AdoptAsync(api, map, context.ServiceReference, ct);
        return state is null
            ? ValueResult<CertificateOrderState, PanelRefusalReason>.NotFound()
            : ValueResult<CertificateOrderState, PanelRefusalReason>.Done(state);
    }

    public async Task<ValueResult<CertificateOrderState, PanelRefusalReason>> GetStatusAsync(
        ITheSslStoreApi api,
        ITheSslStoreOrderMap map,
        PanelService service,
        CancellationToken ct)
    {
        var orderId = TheSslStoreOrderReads.OrderIdOf(service.ProvisioningRef);
        if (orderId is null)
            return ValueResult<CertificateOrderState, PanelRefusalReason>.NotFound();

        var read = await TheSslStoreOrderReads.ReadAsync(api, map, orderId, ct);
        return read.Value is { } order
            ? ValueResult<CertificateOrderState, PanelRefusalReason>.Done(
                TheSslStoreOrderStates.Build(orderId, order))
            : new ValueResult<CertificateOrderState, PanelRefusalReason>(read.Outcome, null, read.Reason);
    }

    private static ValueResult<CertificateOrderState, PanelRefusalReason> Pending()
        => new ValueResult<CertificateOrderState, PanelRefusalReason>(
            PanelOperationOutcome.Pending, null, null);

    /// <summary>
    /// A refused read still gives a waiting state for the known id, never a refusal, so an
    /// already-done answer always carries a state.
    /// </summary>
    private static async Task<CertificateOrderState?> StateOfAsync(
        ITheSslStoreApi api,
        string orderId,
        CancellationToken ct)
    {
        var read = await api.GetOrderAsync(orderId, ct);
        return read.Value is { } order
            ? TheSslStoreOrderStates.Build(orderId, order)
            : TheSslStoreOrderStates.Waiting(orderId);
    }

    /// <summary>
    /// Searches TheSSLStore by the service reference, and when it holds one answers with
    /// its state and records it in the map; an order placed under a different reference is
    /// not found here, and nothing is to recover in that case.
    /// </summary>
    private static async Task<CertificateOrderState?> AdoptAsync(
        ITheSslStoreApi api,
        ITheSslStoreOrderMap map,
        string serviceReference,
        CancellationToken ct)
    {
        var found = await api.FindOrderAsync(serviceReference, ct);
        // An order found without a usable id counts as not found.
        if (found.Value is not { } order
            || TheSslStoreOrderReads.OrderIdOf(order.OrderId) is not { } orderId)
            return null;

        // Recording Placed lets the next call take the map path without searching again.
        await map.MarkPlacedAsync(serviceReference, orderId, ct);
        return TheSslStoreOrderStates.Build(orderId, order);
    }

    private async Task<ValueResult<CertificateOrderState, PanelRefusalReason>> RecoverAsync(
        ITheSslStoreApi api,
        ITheSslStoreOrderMap map,
        CertificateOrderContext context,
        CancellationToken ct)
    {
        var state = await AdoptAsync(api, map, context.ServiceReference, ct);
        if (state is not null)
            return ValueResult<CertificateOrderState, PanelRefusalReason>.AlreadyDone(state);

        _logger.LogWarning(
            "TheSSLStore holds no order under the reference of service {ServiceId} although an earlier attempt sent one; the order is not sent again. Check the partner account.",
            context.Service.ServiceId);
        // Pending is answered instead of placing again, because a second order could be a second
        // purchase.
        return Pending();
    }
}
