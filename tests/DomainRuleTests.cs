using Hostpanel.Sdk.Plugins.Certificates;
using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.TheSslStore.Application;
using Renrelia.Hostpanel.Plugins.TheSslStore.Domain;
using Renrelia.Hostpanel.Plugins.TheSslStore.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Tests;

/// <summary>The rules the jobs rest on: catalogue, bundle, status words, order states, checks and settings.</summary>
public sealed class DomainRuleTests
{
    /// <summary>
    /// Builds a domain-validated product with the given code and one price per (months, price)
    /// pair, so each test states only the terms it is about.
    /// </summary>
    private static TheSslStoreProduct Product(string code, params (int Months, decimal Price)[] prices) =>
        new(code, "Name", TheSslStoreProductTypes.DomainValidated, false, false,
            prices.Select(price => new TheSslStorePrice(price.Months, price.Price)).ToList());

    [Fact]
    public void Catalog_keeps_the_first_of_trimmed_codes_with_terms_and_the_cheapest_shortest_term_cost()
    {
        // Traced: " ABC " is trimmed to ABC and kept, while the second ABC is dropped because the
        // first wins. NOTERMS offers only a 0-month term and is dropped, and the blank code " " is
        // dropped too. ABC's terms 24, 12, 12 and 0 become [12, 24]. Its cost is the cheapest
        // price of the shortest term, 10 rather than 12. NEGATIVE's shortest term is priced -1, so
        // it gets neither cost nor currency even though its 24-month price is valid.
        var catalogue = TheSslStoreCatalog.Build(
            [
                Product(" ABC ", (24, 30m), (12, 12m), (12, 10m), (0, 1m)),
                Product("ABC", (12, 5m)),
                Product("NOTERMS", (0, 5m)),
                Product(" ", (12, 5m)),
                Product("NEGATIVE", (12, -1m), (24, 20m)),
            ],
            "EUR");

        Assert.Equal(["ABC", "NEGATIVE"], catalogue.Select(product => product.Code));
        Assert.Equal([12, 24], catalogue[0].TermsMonths);
        Assert.Equal((10m, "EUR"), (catalogue[0].Cost, catalogue[0].Currency));
        Assert.Equal((null, null), (catalogue[1].Cost, catalogue[1].Currency));
    }

    /// <summary>
    /// An unset setting falls back to USD, and surrounding spaces are trimmed. Lowercase "usd" and
    /// four-letter "EURO" give null instead of a code.
    /// </summary>
    [Theory]
    [InlineData(null, "USD")]
    [InlineData(" EUR ", "EUR")]
    [InlineData("usd", null)]
    [InlineData("EURO", null)]
    public void Currency_setting_is_a_code_or_nothing(string? setting, string? currency) =>
        Assert.Equal(currency, TheSslStoreCurrencies.Parse(setting));

    [Fact]
    public async Task A_currency_setting_that_is_no_code_lists_the_catalogue_without_costs()
    {
        // "usd" parses to no currency, so the provider still lists the sandbox catalogue rather
        // than refusing, only without a cost or currency on any product.
        var products = (await Panel.Provider(Panel.Sandbox(), currency: "usd")
            .ListProductsAsync(new CertificateCatalogContext(Panel.Server), default)).Value!;

        Assert.NotEmpty(products);
        Assert.All(products, product => Assert.Equal((null, null), (product.Cost, product.Currency)));
    }

    [Fact]
    public void Bundle_finds_the_leaf_and_its_chain_in_any_order_and_across_files()
    {
        // The leaf appears in both files and counts once, and the CRLF and the "junk" line are
        // skipped. The chain keeps the intermediate but not the self-signed root. The serial
        // "0ABC" is the leaf's serial bytes 0x0A 0xBC from Chain, written as uppercase hex.
        var issued = TheSslStoreCertificateBundle.Build(
            [Chain.Root + "\r\n" + Chain.Leaf, "junk\n" + Chain.Intermediate + Chain.Leaf])!;

        Assert.Equal(Chain.Leaf.Trim(), issued.CertificatePem.Trim());
        Assert.Equal(Chain.Intermediate.Trim(), issued.ChainPem.Trim());
        Assert.Equal("0ABC", issued.SerialNumber);
    }

    [Fact]
    public void Bundle_without_one_single_leaf_is_no_certificate()
    {
        // Each case gives null: a chain with no leaf, two different leaves, and an empty file.
        Assert.Null(TheSslStoreCertificateBundle.Build([Chain.Root, Chain.Intermediate]));
        Assert.Null(TheSslStoreCertificateBundle.Build([Chain.Leaf, Chain.OtherLeaf, Chain.Intermediate]));
        Assert.Null(TheSslStoreCertificateBundle.Build([string.Empty]));
    }

    /// <summary>
    /// Words are trimmed and matched without regard to case. Both "Active" and "COMPLETE" mean
    /// issued, a refund reads as Cancelled, and an unknown word or null gives null.
    /// </summary>
    [Theory]
    [InlineData(" Active ", CertificateStatus.Issued)]
    [InlineData("COMPLETE", CertificateStatus.Issued)]
    [InlineData("refunded", CertificateStatus.Cancelled)]
    [InlineData("order rejected", CertificateStatus.Rejected)]
    [InlineData("certgen_failed", CertificateStatus.Rejected)]
    [InlineData("Revoked", CertificateStatus.Revoked)]
    [InlineData("pending", CertificateStatus.Pending)]
    [InlineData("unheard of", null)]
    [InlineData(null, null)]
    public void Status_words_read_both_vocabularies(string? word, CertificateStatus? status) =>
        Assert.Equal(status, TheSslStoreStatusWords.Read(word));

    /// <summary>
    /// The wildcard, mixed-case common name "*.Example.com" is what the base-name and lowercasing
    /// assertions below depend on. The null-forgiving operators let the tests pass absent fields.
    /// </summary>
    private static TheSslStoreOrder Order(
        string? status, string dnsNames = "", string? email = null, string? file = null, string? content = null,
        string? cnameHost = null, string? cnameTarget = null) =>
        new("7", "ref", status!, "*.Example.com", dnsNames, email!, file!, content!, cnameHost!, cnameTarget!);

    [Fact]
    public void Order_states_give_one_file_step_per_base_name()
    {
        var state = TheSslStoreOrderStates.Build(
            "7", Order("active", "example.com, WWW.example.com", "a@example.com", " ab.txt ", "token", "host", "target"));

        Assert.Equal(CertificateStatus.Issued, state.Status);
        Assert.Equal(["example.com", "www.example.com"], state.Steps.Select(step => step.DnsName));
        Assert.All(state.Steps, step => Assert.Equal((CertificateDcvMethod.File, CertificateValidationStepStatus.Passed, "token"), (step.Method, step.Status, step.HttpContent)));
        Assert.Equal("http://example.com/.well-known/pki-validation/ab.txt", state.Steps[0].HttpUrl);
    }

    [Fact]
    public void Order_states_take_a_whole_CNAME_recipe_over_the_email_and_else_the_email()
    {
        // A complete CNAME pair wins even when a file name and an email are present, and
        // "rejected" makes its step Failed. A host with no target is not a whole recipe, so the
        // trimmed email is used, on the lowercased wildcard name. An unknown status word gives
        // Processing, and with no recipe there are no steps.
        var cname = Assert.Single(TheSslStoreOrderStates.Build("7", Order("rejected", email: "a@example.com", file: "ab.txt", cnameHost: " host ", cnameTarget: "target")).Steps);
        var email = Assert.Single(TheSslStoreOrderStates.Build("7", Order("pending", email: " a@example.com ", cnameHost: "host")).Steps);
        var unknown = TheSslStoreOrderStates.Build("7", Order("unheard of"));

        Assert.Equal((CertificateDcvMethod.Cname, "host", "target", CertificateValidationStepStatus.Failed), (cname.Method, cname.CnameHost, cname.CnameTarget, cname.Status));
        Assert.Equal((CertificateDcvMethod.Email, "a@example.com", "*.example.com", CertificateValidationStepStatus.Pending), (email.Method, email.ApproverEmail, email.DnsName, email.Status));
        Assert.Equal(CertificateStatus.Processing, unknown.Status);
        Assert.Empty(unknown.Steps);
    }

    /// <summary>
    /// File and DNS need no approver, and Email needs a non-blank one for the common name. Cname is
    /// refused as missing customer data. A blank CSR, or PEM text that is not a CSR, is invalid
    /// input.
    /// </summary>
    public static TheoryData<string?, CertificateDcvMethod, string?, PanelRefusalReason?> Requests => new()
    {
        { Panel.Csr(), CertificateDcvMethod.File, null, null },
        { Panel.Csr(), CertificateDcvMethod.Dns, null, null },
        { Panel.Csr(), CertificateDcvMethod.Email, "admin@example.com", null },
        { Panel.Csr(), CertificateDcvMethod.Email, " ", PanelRefusalReason.MissingCustomerData },
        { Panel.Csr(), CertificateDcvMethod.Cname, null, PanelRefusalReason.MissingCustomerData },
        { " ", CertificateDcvMethod.File, null, PanelRefusalReason.InvalidInput },
        { "-----BEGIN EC Private Key-----", CertificateDcvMethod.File, null, PanelRefusalReason.InvalidInput },
    };

    [Theory]
    [MemberData(nameof(Requests))]
    public void Request_checks_refuse_a_bad_CSR_or_an_unusable_DCV(
        string? csr, CertificateDcvMethod method, string? approver, PanelRefusalReason? refusal)
    {
        var dcv = new CertificateDcvChoice(method, approver is null ? null : new Dictionary<string, string> { [Panel.CommonName] = approver });

        Assert.Equal(refusal, TheSslStoreRequestChecks.Check(csr, Panel.CommonName, dcv));
    }

    /// <summary>
    /// A blank or unset mode means sandbox, and " live " is trimmed to Live. Matching is
    /// case-sensitive, so "Live" gives null.
    /// </summary>
    [Theory]
    [InlineData(null, TheSslStoreMode.Sandbox)]
    [InlineData(" ", TheSslStoreMode.Sandbox)]
    [InlineData(" live ", TheSslStoreMode.Live)]
    [InlineData("Live", null)]
    public void Mode_setting_is_sandbox_when_unset_and_read_exactly(string? setting, TheSslStoreMode? mode) =>
        Assert.Equal(mode, TheSslStoreModes.Parse(setting));
}
