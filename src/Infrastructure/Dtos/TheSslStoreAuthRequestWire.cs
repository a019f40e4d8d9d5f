/*
 * Credential block sent as AuthRequest inside every request body in these DTOs; its four values
 * are fixed when it is constructed and written under the exact JSON names given.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Infrastructure.Dtos;

internal sealed class TheSslStoreAuthRequestWire(
    string partnerCode,
    string authToken,
    string replayToken,
    string userAgent)
{
    [JsonPropertyName("PartnerCode")]
    public string PartnerCode { get; } = partnerCode;

    [JsonPropertyName("AuthToken")]
    public string AuthToken { get; } = authToken;

    /// <summary>
    /// ReplayToken and UserAgent are passed through as given; nothing in this type generates or
    /// checks them, and the masked ToString leaves them out entirely.
    /// </summary>
    [JsonPropertyName("ReplayToken")]
    public string ReplayToken { get; } = replayToken;

    [JsonPropertyName("UserAgent")]
    public string UserAgent { get; } = userAgent;

    // The endpoint carries the credentials; keep them out of exception text and debug logs.
    public override string ToString() => "TheSslStoreAuthRequestWire { PartnerCode = ***, AuthToken = *** }";
}
