using Hostpanel.Sdk.Plugins.Certificates;
using Hostpanel.Sdk.Plugins.Enums;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Domain;

/// <summary>
/// Translates TheSSLStore order documents into the SDK certificate order state.
/// The status words are read in both the documented and the observed
/// vocabulary. Pure: the plugin supplies the order it read.
/// </summary>
public static class TheSslStoreOrderStates
{
    private const string HttpScheme = "http://";
    private const string WildcardPrefix = "*.";

    /// <summary>Built from the order status: terminal state + validation steps.</summary>
    public static CertificateOrderState Build(string provisioningRef, TheSslStoreOrder order)
    {
        // An unknown or missing status word reads as Processing instead of failing, so an
        // unfamiliar answer keeps the order open.
        var status = TheSslStoreStatusWords.Read(order.MajorStatus) ?? CertificateStatus.Processing;
        return new CertificateOrderState(provisioningRef, status, Steps(order, StepStatusOf(status)));
    }

    /// <summary>Still issuing: the order is placed but has no outcome yet. Nothing observed.</summary>
    public static CertificateOrderState Waiting(string provisioningRef) =>
        new(provisioningRef, CertificateStatus.Processing, []);

    /// <summary>
    /// The names on the order: the common name plus any SAN that is not the
    /// common name again, from the comma list. Lower cased, the
    /// certificate matches hostnames without regard to case.
    /// </summary>
    public static IReadOnlyList<string> NamesOf(TheSslStoreOrder order)
    {
        var names = new List<string>();

        if (!string.IsNullOrWhiteSpace(order.CommonName))
        {
            // Trimmed and lower cased like the SANs, so a SAN that repeats the common name in
            // other case collapses into it.
            names.Add(order.CommonName.Trim().ToLowerInvariant());
        }

        if (!string.IsNullOrWhiteSpace(order.DnsNames))
        {
            names.AddRange(order.DnsNames
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(name => name.ToLowerInvariant()));
        }

        // Distinct keeps first occurrences in order, so the common name stays first; Steps relies
        // on that when it takes names[0].
        return names.Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Issued, Revoked and Expired all imply validation once passed; Rejected fails it; every
    /// other state, Cancelled included, leaves steps Pending.
    /// </summary>
    private static CertificateValidationStepStatus StepStatusOf(CertificateStatus status) => status switch
    {
        CertificateStatus.Issued or CertificateStatus.Revoked or CertificateStatus.Expired =>
            CertificateValidationStepStatus.Passed,
        CertificateStatus.Rejected => CertificateValidationStepStatus.Failed,
        _ => CertificateValidationStepStatus.Pending,
    };

    // The certificate matches per name, so a wildcard is validated at its base
    // hostname, and the provider's file serves the whole order: every name
    // answers from one published HttpContent.
    private static IReadOnlyList<CertificateValidationStep> Steps(
        TheSslStoreOrder order,
        CertificateValidationStepStatus status)
    {
        var names = NamesOf(order);

        // File validation needs both the name and the content; either one alone falls through to
        // CNAME or email.
        if (!string.IsNullOrWhiteSpace(order.AuthFileName) && !string.IsNullOrWhiteSpace(order.AuthFileContent))
        {
            var file = order.AuthFileName.Trim();

            // Wildcards are stripped before Distinct, so *.example.com and example.com yield one
            // step for example.com.
            return names
                .Select(name => name.StartsWith(WildcardPrefix, StringComparison.Ordinal)
                    ? name[WildcardPrefix.Length..]
                    : name)
                .Distinct(StringComparer.Ordinal)
                .Select(name => new CertificateValidationStep(
                    DnsName: name,
                    Method: CertificateDcvMethod.File,
                    Status: status)
                {
                    HttpUrl = HttpScheme + name + "/.well-known/pki-validation/" + file,
                    HttpContent = order.AuthFileContent,
                })
                .ToList();
        }

        // The common name when present, else the first SAN; null when the order names nothing.
        var checkedName = names.Count > 0 ? names[0] : null;

        // The CNAME mechanism is chosen with the recipe there is to publish.
        // It wins over the email the provider quoted next to it, and a host
        // alone is no recipe: the record is host IN CNAME value.
        if (!string.IsNullOrWhiteSpace(order.CnameHost) && !string.IsNullOrWhiteSpace(order.CnameTarget))
        {
            return
            [
                new CertificateValidationStep(
                    DnsName: checkedName,
                    Method: CertificateDcvMethod.Cname,
                    Status: status)
                {
                    CnameHost = order.CnameHost.Trim(),
                    CnameTarget = order.CnameTarget.Trim(),
                },
            ];
        }

        if (!string.IsNullOrWhiteSpace(order.ApproverEmail))
        {
            return
            [
                new CertificateValidationStep(
                    DnsName: checkedName,
                    Method: CertificateDcvMethod.Email,
                    Status: status)
                {
                    ApproverEmail = order.ApproverEmail.Trim(),
                },
            ];
        }

        // No recipe of any kind gives no steps, while the state still carries the status.
        return [];
    }
}
