using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Hostpanel.Sdk.Plugins.Certificates;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Domain;

/// <summary>
/// Turns a delivered issuance result into the certificate payload a credential carries, working from
/// what TheSSLStore actually served rather than from any assumption about how the file is shaped.
/// </summary>
/// <remarks>
/// Line endings may differ between blocks and headers may sit between them, so the PEM is read one
/// certificate at a time (rather than splitting on a fixed separator), each block parses as itself
/// whatever its surroundings, and the leaf is the one that issued nothing else in the file.
/// </remarks>
public static partial class TheSslStoreCertificateBundle
{
    /// <summary>
    /// Assembles the payload from one or more delivered files.
    /// </summary>
    /// <param name="fileContents">The delivered files, in order.</param>
    /// <returns>
    /// The payload, or <c>null</c> when no single leaf is identifiable — an empty file, or one whose
    /// blocks leave no or more than one candidate leaf.
    /// </returns>
    /// <remarks>
    /// The block order is not trusted. The leaf is the one non-authority block that issued no other block
    /// in the file, and the chain follows from it, which holds however the bundle was ordered.
    /// </remarks>
    public static IssuedCertificate? Build(IEnumerable<string> fileContents)
    {
        var certificates = Parse(fileContents);

        // Every parsed certificate is disposed on all paths, including the null return, because
        // the payload keeps only exported PEM text and strings.
        try
        {
            // A leaf is a non-CA certificate that issued no other block here. Leaf, intermediate
            // and root give one candidate; two unrelated end-entity certificates give two, and the
            // result is null.
            var leaves = certificates.Where(candidate => !IsAuthority(candidate) && !certificates.Any(other => !ReferenceEquals(other, candidate) && IssuedBy(other, candidate))).ToList();

            if (leaves.Count != 1)
            {
                return null;
            }

            var leaf = leaves[0];
            var chain = ChainOf(leaf, certificates);

            // The serial is upper-cased, and the dates are converted to UTC with a zero offset so
            // the stored values do not depend on the host's time zone.
            return new IssuedCertificate(leaf.ExportCertificatePem(), string.Join(BlockSeparator, chain.Select(static certificate => certificate.ExportCertificatePem())), leaf.SerialNumber.ToUpperInvariant(), new(leaf.NotBefore.ToUniversalTime(), TimeSpan.Zero), new(leaf.NotAfter.ToUniversalTime(), TimeSpan.Zero));
        }
        finally
        {
            foreach (var certificate in certificates)
            {
                certificate.Dispose();
            }
        }
    }

    /// <summary>
    /// Every certificate the delivered files contain, in file order, each parsed on its own rather than
    /// out of a concatenation of all of them.
    /// </summary>
    private static List<X509Certificate2> Parse(IEnumerable<string> fileContents)
    {
        var certificates = new List<X509Certificate2>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var content in fileContents)
        {
            foreach (Match block in CertificateBlock().Matches(content))
            {
                X509Certificate2 certificate;

                try
                {
                    // Each block parses on its own, so a malformed block is skipped without losing
                    // the others.
                    certificate = X509Certificate2.CreateFromPem(block.Value);
                }
                catch (CryptographicException)
                {
                    continue;
                }

                // Deduplication by thumbprint spans all files, so a chain file that repeats the
                // leaf still leaves one leaf candidate rather than two.
                if (seen.Add(certificate.Thumbprint))
                {
                    certificates.Add(certificate);
                }
                else
                {
                    // The same certificate delivered twice is the one copy the bundle needs.
                    certificate.Dispose();
                }
            }
        }

        return certificates;
    }

    /// <summary>
    /// The issuers of <paramref name="leaf"/>, resolved against the whole set rather than taken to be
    /// the next block in the file, each issuer taken once and a self-signed certificate excluding
    /// itself from its own chain.
    /// </summary>
    private static List<X509Certificate2> ChainOf(X509Certificate2 leaf, List<X509Certificate2> certificates)
    {
        var chain = new List<X509Certificate2>();
        var current = leaf;

        while (true)
        {
            // Skipping certificates already taken keeps the walk from cycling when issuer and
            // subject names repeat.
            var issuer = certificates.FirstOrDefault(candidate => !ReferenceEquals(candidate, current) && !chain.Contains(candidate) && IssuedBy(current, candidate));

            // A self-signed root ends the walk without being added, so the chain holds
            // intermediates only and may be empty.
            if (issuer is null || IsSelfSigned(issuer))
            {
                break;
            }

            chain.Add(issuer);
            current = issuer;
        }

        return chain;
    }

    /// <summary>
    /// Names are compared as raw encoded bytes, not by signature, so equal names with different
    /// encodings do not match.
    /// </summary>
    private static bool IssuedBy(X509Certificate2 subject, X509Certificate2 issuer) => subject.IssuerName.RawData.AsSpan().SequenceEqual(issuer.SubjectName.RawData);

    private static bool IsSelfSigned(X509Certificate2 certificate) => IssuedBy(certificate, certificate);

    /// <summary>
    /// A certificate without a basic-constraints extension counts as a non-authority.
    /// </summary>
    private static bool IsAuthority(X509Certificate2 certificate) => certificate.Extensions.OfType<X509BasicConstraintsExtension>().Any(static extension => extension.CertificateAuthority);

    /// <summary>
    /// The separator written between the chain's blocks.
    /// </summary>
    private const string BlockSeparator = "\n";

    /// <summary>
    /// One certificate block, its body a base-64 run broken by whatever line endings the host used.
    /// </summary>
    [GeneratedRegex("-----BEGIN CERTIFICATE-----[A-Za-z0-9+/=\\s]+?-----END CERTIFICATE-----", RegexOptions.CultureInvariant)]
    private static partial Regex CertificateBlock();
}
