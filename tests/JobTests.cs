/*
 * Drives each provider job the way the panel calls it, on one provider built over Sandbox() with
 * the currency setting EUR. Each test first places its own order through the helpers, then runs
 * the job under test and checks the outcome, status and DCV steps that come back. Under xUnit
 * every test gets a new class instance, so each test has its own provider and sandbox, and
 * references such as ref-1 never collide between tests.
 */
using System.Security.Cryptography.X509Certificates;
using Hostpanel.Sdk.Plugins.Certificates;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.TheSslStore.Application;
using static Renrelia.Hostpanel.Plugins.TheSslStore.Tests.Panel;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Tests;

/// <summary>The ten jobs, each through the provider as the panel calls it, on the API stand-in.</summary>
public sealed class JobTests
{
    private readonly TheSslStoreProvisioningProvider _provider = Provider(Sandbox(), currency: "EUR");

    /// <summary>
    /// The default product comes back Issued at once, as the DV test shows. That gives Download,
    /// Reissue, Renew and Revoke an order they accept, and its provisioning reference is what they
    /// take as the order id.
    /// </summary>
    private async Task<string> IssuedAsync(string reference = "ref-1") =>
        (await _provider.OrderAsync(Order(reference), default)).Value!.ProvisioningRef;

    /// <summary>
    /// Orders sandboxov, which stays Pending with one pending validation step. This gives GetStatus
    /// and Cancel an order that is not yet issued.
    /// </summary>
    private async Task<string> PendingOvAsync() =>
        (await _provider.OrderAsync(Order("ref-ov", "sandboxov"), default)).Value!.ProvisioningRef;

    [Fact]
    public async Task ListProducts_lists_the_catalogue_priced_in_the_currency_setting()
    {
        var products = (await _provider.ListProductsAsync(new CertificateCatalogContext(Server), default)).Value!;

        // The catalogue holds five products, but only the DV, DV wildcard and EV entries are
        // checked field by field.
        Assert.Equal(5, products.Count);
        var dv = Assert.Single(products, product => product.Code == "sandboxdv");
        // Level, cost and currency are compared as one tuple, so a failure shows all three. The
        // cost is reported in the EUR set on the provider.
        Assert.Equal((CertificateValidationLevel.DomainValidated, 9.50m, "EUR"), (dv.Level, dv.Cost, dv.Currency));
        Assert.Equal([12, 24], dv.TermsMonths);
        Assert.Equal(CertificateCoverage.Wildcard, products.Single(product => product.Code == "sandboxdvwildcard").Coverage);
        Assert.Equal(CertificateValidationLevel.ExtendedValidation, products.Single(product => product.Code == "sandboxev").Level);
    }

    [Fact]
    public async Task TestServerConnection_connects_and_is_rejected_with_a_wrong_token()
    {
        // This connection keeps PartnerCode but carries a wrong token, so the credential is the
        // only thing that differs between the two calls.
        var wrong = new PanelServerConnection("server-1", PartnerCode, "wrong");

        Assert.Equal(PanelConnectionOutcome.Connected, (await _provider.TestServerConnectionAsync(new(Server), default)).Outcome);
        Assert.Equal(PanelConnectionOutcome.Rejected, (await _provider.TestServerConnectionAsync(new(wrong), default)).Outcome);
    }

    [Fact]
    public async Task Order_issues_a_DV_certificate_and_a_retry_answers_the_same_order()
    {
        // The same reference goes in twice. The second call must find the first order rather than
        // buy again, so it answers AlreadyDone with the same provisioning reference.
        var placed = await _provider.OrderAsync(Order("ref-1"), default);
        var retried = await _provider.OrderAsync(Order("ref-1"), default);

        Assert.Equal(PanelOperationOutcome.Done, placed.Outcome);
        Assert.Equal(CertificateStatus.Issued, placed.Value!.Status);
        var step = Assert.Single(placed.Value.Steps);
        Assert.Equal((CertificateDcvMethod.Email, "admin@example.com", CertificateValidationStepStatus.Passed), (step.Method, step.ApproverEmail, step.Status));
        Assert.Equal(PanelOperationOutcome.AlreadyDone, retried.Outcome);
        Assert.Equal(placed.Value.ProvisioningRef, retried.Value!.ProvisioningRef);
    }

    [Fact]
    public async Task FindOrder_finds_the_order_of_a_service_reference()
    {
        var orderId = await IssuedAsync();

        // An unknown service reference gives NotFound, not a refusal.
        Assert.Equal(orderId, (await _provider.FindOrderAsync(new(Server, "ref-1"), default)).Value!.ProvisioningRef);
        Assert.Equal(PanelOperationOutcome.NotFound, (await _provider.FindOrderAsync(new(Server, "ref-other"), default)).Outcome);
    }

    [Fact]
    public async Task GetStatus_reads_a_pending_order_with_its_pending_step()
    {
        var orderId = await PendingOvAsync();

        var state = (await _provider.GetStatusAsync(Account(orderId), default)).Value!;

        Assert.Equal(CertificateStatus.Pending, state.Status);
        Assert.Equal(CertificateValidationStepStatus.Pending, Assert.Single(state.Steps).Status);
    }

    [Fact]
    public async Task Download_answers_the_issued_certificate_and_its_chain()
    {
        var orderId = await IssuedAsync();

        var issued = (await _provider.DownloadAsync(Account(orderId), default)).Value!;

        // The returned PEM is parsed as X.509 to check the leaf against the reported fields: its
        // subject, its serial, and that the chain's certificate is the leaf's issuer.
        var leaf = X509Certificate2.CreateFromPem(issued.CertificatePem);
        Assert.Equal("CN=www.example.com", leaf.Subject);
        Assert.Equal(leaf.SerialNumber, issued.SerialNumber);
        Assert.Equal(leaf.IssuerName.Name, X509Certificate2.CreateFromPem(issued.ChainPem).Subject);
        Assert.True(issued.NotAfter > issued.NotBefore);
    }

    [Fact]
    public async Task Reissue_reissues_on_a_new_CSR_with_the_new_DCV()
    {
        var orderId = await IssuedAsync();
        // The serial is read before the reissue and compared afterwards, to prove a new
        // certificate was issued under the same order id.
        var before = (await _provider.DownloadAsync(Account(orderId), default)).Value!.SerialNumber;

        // The reissue is sent on a fresh CSR with File DCV. The one step that comes back must
        // carry an HTTP URL under /.well-known/pki-validation/.
        var reissued = await _provider.ReissueAsync(
            new(Server, new PanelService("S1", orderId), Csr(), CommonName, new CertificateDcvChoice(CertificateDcvMethod.File), []), default);

        var step = Assert.Single(reissued.Value!.Steps);
        Assert.Equal(CertificateDcvMethod.File, step.Method);
        Assert.StartsWith("http://www.example.com/.well-known/pki-validation/", step.HttpUrl);
        Assert.NotEqual(before, (await _provider.DownloadAsync(Account(orderId), default)).Value!.SerialNumber);
    }

    [Fact]
    public async Task Renew_places_a_new_order_tied_to_the_previous_one()
    {
        var previous = await IssuedAsync();

        // The renewal passes the previous reference plus a new order under ref-2 with DNS DCV. A
        // renewal with no previous order (ref-3) must come back NotFound rather than place an
        // order.
        var renewed = await _provider.RenewAsync(new(previous, Order("ref-2", dcv: new(CertificateDcvMethod.Dns), serviceId: "S2")), default);
        var orphan = await _provider.RenewAsync(new(null, Order("ref-3")), default);

        Assert.Equal(PanelOperationOutcome.Done, renewed.Outcome);
        Assert.NotEqual(previous, renewed.Value!.ProvisioningRef);
        // Choosing Dns is reported back as a Cname step.
        Assert.Equal(CertificateDcvMethod.Cname, Assert.Single(renewed.Value.Steps).Method);
        Assert.Equal(PanelOperationOutcome.NotFound, orphan.Outcome);
    }

    [Fact]
    public async Task Cancel_ends_an_unissued_order_through_a_refund()
    {
        var orderId = await PendingOvAsync();

        // Cancelling a pending order is Done and turns the status to Cancelled. A second cancel
        // then answers AlreadyDone.
        Assert.Equal(PanelOperationOutcome.Done, (await _provider.CancelAsync(Action(orderId), default)).Outcome);
        Assert.Equal(CertificateStatus.Cancelled, (await _provider.GetStatusAsync(Account(orderId), default)).Value!.Status);
        Assert.Equal(PanelOperationOutcome.AlreadyDone, (await _provider.CancelAsync(Action(orderId), default)).Outcome);
    }

    [Fact]
    public async Task Revoke_revokes_an_issued_certificate()
    {
        var orderId = await IssuedAsync();

        // Revoke answers Pending, not Done, yet the status already reads Revoked, and a repeat
        // answers AlreadyDone.
        Assert.Equal(PanelOperationOutcome.Pending, (await _provider.RevokeAsync(Action(orderId), default)).Outcome);
        Assert.Equal(CertificateStatus.Revoked, (await _provider.GetStatusAsync(Account(orderId), default)).Value!.Status);
        Assert.Equal(PanelOperationOutcome.AlreadyDone, (await _provider.RevokeAsync(Action(orderId), default)).Outcome);
    }
}
