namespace Renrelia.Hostpanel.Plugins.TheSslStore.Domain.Enums;

/// <summary>
/// How far the plugin got with a service's order.
/// </summary>
public enum TheSslStoreOrderStage
{
    /// <summary>The order is about to be sent, or was sent without an answer being kept.</summary>
    Placing,

    /// <summary>TheSSLStore answered the order with its id.</summary>
    Placed,
}
