using System;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Infrastructure.Configuration;

/// <summary>
/// The ceilings a single TheSSLStore call carries into the transport.
/// </summary>
/// <remarks>
/// A bounded wait rather than an unbounded one is the point: without a deadline a host that accepted
/// the connection and then stopped would hold the caller indefinitely. The body bound keeps a host
/// answering with an oversized body from allocating without limit.
/// </remarks>
/// <param name="Deadline">How long one call may run.</param>
/// <param name="MaxBodyBytes">The largest body a response may carry.</param>
internal sealed record TheSslStoreLimits(TimeSpan Deadline, int MaxBodyBytes)
{
    /// <summary>The ceilings every default client applies.</summary>
    public static TheSslStoreLimits Default { get; } = new(TimeSpan.FromSeconds(DeadlineSeconds), BodyBytes);

    /// <summary>Sixty seconds.</summary>
    private const int DeadlineSeconds = 60;

    /// <summary>Four megabytes.</summary>
    private const int BodyBytes = 4194304;
}
