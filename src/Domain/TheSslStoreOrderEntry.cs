/*
 * Pairs a provider order id with the order stage it has reached.
 */
using Renrelia.Hostpanel.Plugins.TheSslStore.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Domain;

public sealed record TheSslStoreOrderEntry(TheSslStoreOrderStage Stage, string OrderId);
