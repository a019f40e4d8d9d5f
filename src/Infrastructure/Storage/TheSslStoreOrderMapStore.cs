/*
 * Persists per-service and per-order markers in the plugin key-value store, using four key
 * families from TheSslStoreStoreKeys. A service entry reads "Placing" before an order exists and
 * "Placed:<orderId>" afterwards. Separate keys mark an order id as known, hold its refund state
 * ("pending" or "requested:<id>"), and flag a requested revoke. Only key presence matters for the
 * known and revoke marks. Forgetting a service entry leaves the per-order keys in place.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.TheSslStore.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.TheSslStore.Domain;
using Renrelia.Hostpanel.Plugins.TheSslStore.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Infrastructure.Storage;

internal sealed class TheSslStoreOrderMapStore(IPluginStore store) : ITheSslStoreOrderMap
{
    /// <summary>
    /// Separates the state from the order id in a service entry; FindAsync splits at the first
    /// occurrence, so an order id may itself contain this character.
    /// </summary>
    private const char EntrySeparator = ':';
    /// <summary>
    /// Presence marker; readers only test whether the key exists, never its value.
    /// </summary>
    private const string MarkValue = "1";
    private const string RefundPrefix = "requested:";
    private const string RefundPendingValue = "pending";

    /// <summary>
    /// Returns null with no entry, a Placed entry with its id only for a "Placed:&lt;id&gt;" value
    /// with a non-empty id, and a Placing entry with no id for anything else.
    /// </summary>
    public async Task<TheSslStoreOrderEntry?> FindAsync(string serviceReference, CancellationToken ct)
    {
        var raw = await store.GetAsync(TheSslStoreStoreKeys.Service(serviceReference), ct);
        if (raw == null)
        {
            return null;
        }

        // The first separator wins: "Placed:a:b" gives state "Placed" and id "a:b".
        var separator = raw.IndexOf(EntrySeparator);
        var state = separator < 0 ? raw : raw[..separator];
        string? orderId = separator >= 0 ? raw[(separator + 1)..] : null;
        // Worked cases: "Placed:123" becomes Placed with "123"; "Placing", "Placed", "Placed:" and
        // unrecognised text all become Placing with no id.
        return state == "Placed" && !string.IsNullOrEmpty(orderId)
            ? new TheSslStoreOrderEntry(TheSslStoreOrderStage.Placed, orderId)
            : new TheSslStoreOrderEntry(TheSslStoreOrderStage.Placing, null);
    }

    /// <summary>
    /// Overwrites any existing entry, including a Placed one.
    /// </summary>
    public Task MarkPlacingAsync(string serviceReference, CancellationToken ct) =>
        store.SetAsync(TheSslStoreStoreKeys.Service(serviceReference), "Placing", ct);

    public async Task MarkPlacedAsync(string serviceReference, string orderId, CancellationToken ct)
    {
        // The order is marked known before the service entry is written, so if the second write
        // fails, IsKnownOrderAsync already reports the order while the service entry still reads
        // as Placing.
        await RememberOrderAsync(orderId, ct);
        await store.SetAsync(TheSslStoreStoreKeys.Service(serviceReference), $"Placed{EntrySeparator}{orderId}", ct);
    }

    /// <summary>
    /// Removes only the service entry; the order's known, refund and revoke keys remain.
    /// </summary>
    public async Task ForgetAsync(string serviceReference, CancellationToken ct) =>
        await store.RemoveAsync(TheSslStoreStoreKeys.Service(serviceReference), ct);

    public Task RememberOrderAsync(string orderId, CancellationToken ct) =>
        store.SetAsync(TheSslStoreStoreKeys.Order(orderId), MarkValue, ct);

    public async Task<bool> IsKnownOrderAsync(string orderId, CancellationToken ct) =>
        await store.GetAsync(TheSslStoreStoreKeys.Order(orderId), ct) != null;

    /// <summary>
    /// Maps "pending" to a mark with false and no id, "requested:R1" to true with "R1", and a bare
    /// "requested:" or any other text to true with no id.
    /// </summary>
    public async Task<TheSslStoreRefundMark?> FindRefundAsync(string orderId, CancellationToken ct)
    {
        var raw = await store.GetAsync(TheSslStoreStoreKeys.Refund(orderId), ct);
        return raw switch
        {
            null => null,
            RefundPendingValue => new TheSslStoreRefundMark(false, null),
            _ when raw.StartsWith(RefundPrefix, StringComparison.Ordinal) && raw.Length > RefundPrefix.Length
                => new TheSslStoreRefundMark(true, raw[RefundPrefix.Length..]),
            _ => new TheSslStoreRefundMark(true, null),
        };
    }

    /// <summary>
    /// Replaces any stored refund request id with the pending marker.
    /// </summary>
    public Task MarkRefundPendingAsync(string orderId, CancellationToken ct) =>
        store.SetAsync(TheSslStoreStoreKeys.Refund(orderId), RefundPendingValue, ct);

    /// <summary>
    /// Stored as the prefix plus the id, e.g. "R1" becomes "requested:R1"; FindRefundAsync reads it
    /// back.
    /// </summary>
    public Task SaveRefundAsync(string orderId, string refundRequestId, CancellationToken ct) =>
        store.SetAsync(TheSslStoreStoreKeys.Refund(orderId), RefundPrefix + refundRequestId, ct);

    public async Task ForgetRefundAsync(string orderId, CancellationToken ct) =>
        await store.RemoveAsync(TheSslStoreStoreKeys.Refund(orderId), ct);

    /// <summary>
    /// Presence only; the stored value is never read.
    /// </summary>
    public async Task<bool> IsRevokeRequestedAsync(string orderId, CancellationToken ct) =>
        await store.GetAsync(TheSslStoreStoreKeys.Revoke(orderId), ct) != null;

    public Task SaveRevokeAsync(string orderId, CancellationToken ct) =>
        store.SetAsync(TheSslStoreStoreKeys.Revoke(orderId), MarkValue, ct);

    public async Task ForgetRevokeAsync(string orderId, CancellationToken ct) =>
        await store.RemoveAsync(TheSslStoreStoreKeys.Revoke(orderId), ct);
}
