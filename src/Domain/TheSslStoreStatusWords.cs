using Hostpanel.Sdk.Plugins.Enums;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Domain;

/// <summary>
/// The order-status words, both spellings. The documented major-status
/// vocabulary (pending, active, reissued, completed, rejected, cancelled) and
/// what the service was observed to answer (pending, complete, cancelled,
/// order rejected, certgen_failed, refunded) overlap but do not match
/// exactly, so both are read and matched case-insensitively.
/// </summary>
public static class TheSslStoreStatusWords
{
    /// <summary>
    /// Every constant must stay lower case and untrimmed, because Read trims and lowercases the
    /// input before matching it.
    /// </summary>
    public const string Pending = "pending";

    public const string Active = "active";

    public const string Issued = "issued";

    public const string Valid = "valid";

    public const string Reissued = "reissued";

    public const string Complete = "complete";

    public const string Completed = "completed";

    public const string Cancelled = "cancelled";

    /// <summary>
    /// A refund has no state of its own and reads as Cancelled.
    /// </summary>
    public const string Refunded = "refunded";

    public const string Rejected = "rejected";

    /// <summary>
    /// The space is part of the word; trimming removes only the ends.
    /// </summary>
    public const string OrderRejected = "order rejected";

    /// <summary>
    /// A failed certificate generation counts as Rejected, the same as a refused order.
    /// </summary>
    public const string GenerationFailed = "certgen_failed";

    /// <summary>
    /// Revoked and expired keep their own states, yet Build still marks their validation steps
    /// Passed.
    /// </summary>
    public const string Revoked = "revoked";

    public const string Expired = "expired";

    /// <summary>
    /// The SDK state a provider word stands for, or <c>null</c> when it stands
    /// for none and no state may be claimed (null or empty, and never a guess).
    /// </summary>
    public static CertificateStatus? Read(string? majorStatus)
        => majorStatus?.Trim().ToLowerInvariant() switch
        {
            Pending => CertificateStatus.Pending,
            Active or Issued or Valid or Reissued or Complete or Completed => CertificateStatus.Issued,
            Refunded or Cancelled => CertificateStatus.Cancelled,
            Rejected or OrderRejected or GenerationFailed => CertificateStatus.Rejected,
            Revoked => CertificateStatus.Revoked,
            Expired => CertificateStatus.Expired,
            _ => null,
        };
}
