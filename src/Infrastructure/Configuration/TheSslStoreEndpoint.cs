using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.TheSslStore.Domain.Enums;
using Renrelia.Hostpanel.Plugins.TheSslStore.Infrastructure.Dtos;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Infrastructure.Configuration;

/// <summary>
/// A TheSSLStore REST endpoint: the partner credentials and the base address the session talks to.
/// </summary>
public sealed class TheSslStoreEndpoint
{
    /// <summary>Where the endpoint lives: the host of the mode, and its single fixed port.</summary>
    public Uri BaseAddress { get; }

    /// <summary>The partner code the authentication names.</summary>
    private readonly string _partnerCode;

    /// <summary>The authentication token paired with <see cref="_partnerCode"/>.</summary>
    private readonly string _authToken;

    private TheSslStoreEndpoint(Uri baseAddress, string partnerCode, string authToken)
    {
        BaseAddress = baseAddress;
        _partnerCode = partnerCode;
        _authToken = authToken;
    }

    /// <summary>
    /// The endpoint the server's credentials and the plugin's mode describe, or <c>null</c> while either
    /// credential is unusable or the mode is not a defined one.
    /// </summary>
    /// <returns>The endpoint for this pair; <c>null</c> otherwise.</returns>
    public static TheSslStoreEndpoint? TryCreate(PanelServerConnection server, TheSslStoreMode mode)
    {
        // The server row's username is read as the partner code and its API token as the auth
        // token, each checked for white space and control characters before use.
        var partnerCode = server.Username;
        var authToken = server.ApiToken;

        // A stored credential of white space is as unusable as one of nothing.
        if (!IsUsable(partnerCode) || !IsUsable(authToken) || !Enum.IsDefined(mode))
        {
            // Any one unusable part yields null, so no endpoint ever exists with a blank
            // credential.
            return null;
        }

        // The order of checks matters: HostOf throws for an undefined mode, so the Enum.IsDefined
        // test above must run first for this method to return null instead of throwing.
        var builder = new UriBuilder(Uri.UriSchemeHttps, TheSslStoreHosts.HostOf(mode), TheSslStoreHosts.Port, TheSslStoreHosts.BasePath);

        return new TheSslStoreEndpoint(builder.Uri, partnerCode, authToken);
    }

    /// <summary>
    /// The address of a relative path under the base, which is how every operation's target is named.
    /// </summary>
    public Uri Resolve(string path) => new(BaseAddress, path);

    /// <summary>
    /// The authentication object that precedes every operation's own fields. Built on demand rather than
    /// handed out, so the secret stays with this instance.
    /// </summary>
    internal TheSslStoreAuthRequestWire Authentication() => new(_partnerCode, _authToken, ReplayToken, UserAgent);

    /// <inheritdoc />
    public override string ToString() => "TheSslStoreEndpoint { BaseAddress = " + BaseAddress + ", " +
                                        "PartnerCode = ***, " +
                                        "AuthToken = *** }";

    /// <summary>The user agent the authentication object names, which identifies the caller.</summary>
    private const string UserAgent = "Hostpanel TheSSLStore plugin";

    /// <summary>
    /// The authentication object's replay token, a fixed value rather than a generated one.
    /// </summary>
    private const string ReplayToken = "hostpanel";

    /// <summary>
    /// Whether a stored credential is something rather than nothing: neither absent nor empty, and free of
    /// white space and control characters.
    /// </summary>
    private static bool IsUsable([NotNullWhen(true)] string? credential)
        => !string.IsNullOrEmpty(credential) && !credential.Any(static character => char.IsWhiteSpace(character) || char.IsControl(character));
}
