using System.Net;
using Renrelia.Hostpanel.Plugins.TheSslStore.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Domain.Exceptions;

/// <summary>
/// An unusable register answer.
/// </summary>
/// <remarks>
/// Refusal is not a kind here; it comes back through
/// <see cref="TheSslStoreResult{T}"/>.
/// </remarks>
public sealed class TheSslStoreApiException : Exception
{
    /// <summary>
    /// For failures with no HTTP status; the message ends in a period, so problem should not end
    /// with one.
    /// </summary>
    public TheSslStoreApiException(
        TheSslStoreApiFailureKind kind,
        string operation,
        string problem)
        : base($"TheSSLStore {operation}: {problem}.")
    {
        Kind = kind;
    }

    /// <summary>
    /// The status is written as its number: NotFound gives "failed with HTTP 404".
    /// </summary>
    public TheSslStoreApiException(
        TheSslStoreApiFailureKind kind,
        string operation,
        HttpStatusCode httpStatus,
        string problem)
        : base($"TheSSLStore {operation} failed with HTTP {(int)httpStatus}: {problem}.")
    {
        Kind = kind;
    }

    public TheSslStoreApiFailureKind Kind { get; }
}
