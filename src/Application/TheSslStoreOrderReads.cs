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
/// Reads an order in TheSSLStore for the status, the download and the reissue.
///
/// A refused read of an order the map knows is a rejection by the panel; an order the
/// map does not know is answered as not found.
/// </summary>
internal static class TheSslStoreOrderReads
{
    public static async Task<ValueResult<TheSslStoreOrder, PanelRefusalReason>> ReadAsync(
        ITheSslStoreApi api,
        ITheSslStoreOrderMap map,
        string orderId,
        CancellationToken ct)
    {
        var read = await api.GetOrderAsync(orderId, ct);
        if (read.Value is { } order)
            return ValueResult<TheSslStoreOrder, PanelRefusalReason>.Done(order);

        // The map is consulted only after a refused read, so a successful read costs a single
        // call.
        return await map.IsKnownOrderAsync(orderId, ct)
            ? ValueResult<TheSslStoreOrder, PanelRefusalReason>.Refused(PanelRefusalReason.PanelRejected)
            : ValueResult<TheSslStoreOrder, PanelRefusalReason>.NotFound();
    }

    /// <summary>
    /// The order id the plugin keeps with the service, or null when none is there: a
    /// service that was never ordered.
    /// </summary>
    public static string? OrderIdOf(string? provisioningRef)
    {
        var trimmed = provisioningRef?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }
}
