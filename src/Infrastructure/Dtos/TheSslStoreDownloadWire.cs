/*
 * Answer to a certificate download: the inherited AuthResponse error flag plus a list of files,
 * which stays null when the answer has none.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Infrastructure.Dtos;

internal sealed class TheSslStoreDownloadWire : TheSslStoreAnswerWire
{
    [JsonPropertyName("Certificates")]
    public List<TheSslStoreCertificateFileWire>? Certificates { get; init; }
}
