/*
 * Status pair nested in an order answer; TheSslStoreWireMapper.ToOrder keeps only MajorStatus and
 * drops MinorStatus.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Infrastructure.Dtos;

internal sealed class TheSslStoreOrderStatusWire
{
    [JsonPropertyName("MajorStatus")]
    public string? MajorStatus { get; init; }

    [JsonPropertyName("MinorStatus")]
    public string? MinorStatus { get; init; }
}
