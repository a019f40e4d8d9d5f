/*
 * One named certificate file in a download answer, with its content carried as a string; either
 * field may be absent.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Infrastructure.Dtos;

internal sealed class TheSslStoreCertificateFileWire
{
    [JsonPropertyName("FileName")]
    public string? FileName { get; init; }

    [JsonPropertyName("FileContent")]
    public string? FileContent { get; init; }
}
