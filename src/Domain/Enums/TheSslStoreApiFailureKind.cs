namespace Renrelia.Hostpanel.Plugins.TheSslStore.Domain.Enums;

/// <summary>
/// Why a TheSSLStore call gave no usable answer. A refusal by the API is not a kind here.
/// </summary>
public enum TheSslStoreApiFailureKind
{
    /// <summary>The API could not be reached, or answered with a server error.</summary>
    Unreachable,

    /// <summary>The API did not answer within the deadline.</summary>
    TimedOut,

    /// <summary>The API answered something other than what the call expects.</summary>
    Unexpected,
}
