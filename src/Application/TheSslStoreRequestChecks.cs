using Hostpanel.Sdk.Plugins.Certificates;
using Hostpanel.Sdk.Plugins.Enums;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Application;

/// <summary>
/// The request-side checks the provider runs before a request reaches TheSSLStore's API - a CSR
/// that is missing or holds a private key, or a DCV choice that cannot be used.
/// </summary>
internal static class TheSslStoreRequestChecks
{
    /// <summary>
    /// Matched anywhere and in any case, so any PEM header holding these words counts, such as
    /// BEGIN RSA PRIVATE KEY or BEGIN PRIVATE KEY.
    /// </summary>
    private const string PrivateKeyMarker = "PRIVATE KEY";

    /// <summary>
    /// The refusal that stops this order being placed, or null when none applies - a missing CSR or
    /// one holding a private key, an e-mail DCV without an approver address, or an unsupported DCV method.
    /// </summary>
    public static PanelRefusalReason? Check(string? csrPem, string? commonName, CertificateDcvChoice dcv)
    {
        // The CSR is checked before the DCV choice, so a bad CSR reports InvalidInput even when
        // the DCV choice is also unusable.
        if (string.IsNullOrWhiteSpace(csrPem) || csrPem.Contains(PrivateKeyMarker, StringComparison.OrdinalIgnoreCase))
            return PanelRefusalReason.InvalidInput;

        if (dcv.Method == CertificateDcvMethod.Email
            && string.IsNullOrWhiteSpace(dcv.ApproverEmailFor(commonName ?? string.Empty)))
            return PanelRefusalReason.MissingCustomerData;

        // Any method outside these three is refused.
        return dcv.Method switch
        {
            CertificateDcvMethod.File or CertificateDcvMethod.Dns or CertificateDcvMethod.Email => null,
            _ => PanelRefusalReason.MissingCustomerData
        };
    }

    /// <summary>True when the text is or holds a private key - the caller's answer to that is to stop, not to send it.</summary>
    public static bool HoldsPrivateKey(string text) =>
        text.Contains(PrivateKeyMarker, StringComparison.OrdinalIgnoreCase);
}
