using System;
using Renrelia.Hostpanel.Plugins.TheSslStore.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Infrastructure.Configuration;

/// <summary>
/// Where each mode's host is, and the single port and path every one shares.
/// </summary>
/// <remarks>
/// The mode decides the host and nothing a person types decides it; the server row's address is never
/// used.
/// </remarks>
public static class TheSslStoreHosts
{
    /// <summary>
    /// The sandbox host. The Live mode points at the production API, a sibling name rather than this one.
    /// </summary>
    public const string SandboxHost = "sandbox-api.thesslstore.com";

    /// <summary>The one port both hosts serve the contract on.</summary>
    public const int Port = 443;

    /// <summary>The path every operation's URL sits under, whatever the host.</summary>
    public const string BasePath = "/rest/";

    /// <summary>The host a mode's operations are served from.</summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// The mode is not one The SSL Store has a deployment for.
    /// </exception>
    public static string HostOf(TheSslStoreMode mode) => mode switch
    {
        TheSslStoreMode.Sandbox => SandboxHost,
        TheSslStoreMode.Live => "api.thesslstore.com",
        _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Not a mode."),
    };
}
