/*
 * Declares the plugin's remembered state in two groups: a service's order is looked up by the
 * panel's service reference, while placed orders and their refund and revocation marks are looked
 * up by the TheSSLStore order id.
 */
using Renrelia.Hostpanel.Plugins.TheSslStore.Domain;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Application.Interfaces;

/// <summary>
/// What the plugin remembers between calls: each service's order, the orders it placed, and the
/// refund and revocation marks of an order.
/// </summary>
internal interface ITheSslStoreOrderMap
{
    Task<TheSslStoreOrderEntry?> FindAsync(string serviceReference, CancellationToken ct);

    /// <summary>
    /// Records the Placing stage, which covers an order about to be sent or one sent without its
    /// answer being kept.
    /// </summary>
    Task MarkPlacingAsync(string serviceReference, CancellationToken ct);

    Task MarkPlacedAsync(string serviceReference, string orderId, CancellationToken ct);

    Task ForgetAsync(string serviceReference, CancellationToken ct);

    Task RememberOrderAsync(string orderId, CancellationToken ct);

    Task<bool> IsKnownOrderAsync(string orderId, CancellationToken ct);

    Task<TheSslStoreRefundMark?> FindRefundAsync(string orderId, CancellationToken ct);

    Task MarkRefundPendingAsync(string orderId, CancellationToken ct);

    /// <summary>
    /// Keeps the refund request id, which ITheSslStoreApi.GetRefundAsync takes together with the
    /// order id.
    /// </summary>
    Task SaveRefundAsync(string orderId, string refundRequestId, CancellationToken ct);

    Task ForgetRefundAsync(string orderId, CancellationToken ct);

    Task<bool> IsRevokeRequestedAsync(string orderId, CancellationToken ct);

    Task SaveRevokeAsync(string orderId, CancellationToken ct);

    Task ForgetRevokeAsync(string orderId, CancellationToken ct);
}
