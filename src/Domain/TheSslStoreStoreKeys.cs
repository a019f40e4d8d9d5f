using System.Security.Cryptography;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Domain;

/// <summary>
/// Store keys: a prefix per kind of entry, followed by the SHA-256 hash of
/// the variable part.
/// </summary>
public static class TheSslStoreStoreKeys
{
    /// <summary>
    /// Each kind has its own prefix, so one order id gives distinct order, refund and revoke keys
    /// although the hash part is the same.
    /// </summary>
    private const string ServicePrefix = "service:";

    private const string OrderPrefix = "order:";

    private const string RefundPrefix = "refund:";

    private const string RevokePrefix = "revoke:";

    public static string Service(string serviceReference) => ServicePrefix + Hash(serviceReference);

    public static string Order(string orderId) => OrderPrefix + Hash(orderId);

    public static string Refund(string orderId) => RefundPrefix + Hash(orderId);

    public static string Revoke(string orderId) => RevokePrefix + Hash(orderId);

    /// <summary>
    /// Lower-case hex of SHA-256 is always 64 characters, so every key has a fixed length whatever
    /// the id.
    /// </summary>
    private static string Hash(string value) => Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(value)))
        .ToLowerInvariant();
}
