/*
 * JSON base for answers from the remote API: each derived answer inherits an AuthResponse block
 * whose isError flag reports a failed call.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Infrastructure.Dtos;

internal abstract class TheSslStoreAnswerWire
{
    [JsonPropertyName("AuthResponse")]
    public TheSslStoreAuthResponseWire? AuthResponse { get; init; }
}

internal sealed class TheSslStoreAuthResponseWire
{
    [JsonPropertyName("isError")]
    public bool IsError { get; init; }
}
