/*
 * Checks the state the provider keeps in a plugin store between calls, and how it squares that
 * state with what the API holds. The tests seed or read store keys through TheSslStoreStoreKeys,
 * and wrap or script the API with Recorded so requests can be counted per path. Service marks
 * Placing and Placed:<order id> keep an order from being bought twice. Refund marks pending and
 * requested:<id>, and a revoke mark, guard refunds and revocations the same way. A refusal or
 * failure must drop its mark, so a later retry starts afresh.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.TheSslStore.Domain;
using Renrelia.Hostpanel.Plugins.TheSslStore.Domain.Enums;
using Renrelia.Hostpanel.Plugins.TheSslStore.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.TheSslStore.Infrastructure.Storage;
using TheSslStoreSandbox;
using static Renrelia.Hostpanel.Plugins.TheSslStore.Tests.Panel;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Tests;

/// <summary>What the plugin keeps between calls: retry-safe ordering, the order map, refund and revoke marks.</summary>
public sealed class OrderingTests
{
    /// <summary>
    /// One store per test instance is handed to every provider a test builds, so a mark written by
    /// one call is seen by the next.
    /// </summary>
    private readonly InMemoryPluginStore _store = new();

    [Fact]
    public async Task A_Placing_mark_with_no_order_at_the_API_is_pending_and_sends_no_order()
    {
        // A Placing mark with nothing at the API under ref-1 stands for an order that may still be
        // in flight. The provider must answer Pending and send no new order.
        var api = Recorded.Over(Sandbox());
        await _store.SetAsync(TheSslStoreStoreKeys.Service("ref-1"), "Placing", default);

        var result = await Provider(api, _store).OrderAsync(Order("ref-1"), default);

        Assert.Equal(PanelOperationOutcome.Pending, result.Outcome);
        Assert.Equal(0, api.Count("order/neworder/"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task An_order_the_API_holds_under_the_reference_is_adopted_not_bought_again(bool placingMark)
    {
        var sandbox = Sandbox();
        // This order is placed through a provider not given _store, so _store starts empty or
        // holds only the seeded Placing mark. The recorded wrapper counts only the second run.
        var held = (await Provider(sandbox).OrderAsync(Order("ref-1"), default)).Value!.ProvisioningRef;
        if (placingMark)
            await _store.SetAsync(TheSslStoreStoreKeys.Service("ref-1"), "Placing", default);
        var api = Recorded.Over(sandbox);

        var result = await Provider(api, _store).OrderAsync(Order("ref-1"), default);

        Assert.Equal((PanelOperationOutcome.AlreadyDone, held), (result.Outcome, result.Value!.ProvisioningRef));
        Assert.Equal(0, api.Count("order/neworder/"));
        // After adopting the order, the mark is rewritten to Placed:<order id>, whichever mark was
        // there before.
        Assert.Equal($"Placed:{held}", await _store.GetAsync(TheSslStoreStoreKeys.Service("ref-1"), default));
    }

    [Fact]
    public async Task A_refused_order_drops_its_mark_so_a_retry_orders_afresh()
    {
        var provider = Provider(Sandbox(), _store);

        // The API refuses an unknown product. The mark is read between the two calls to show it
        // was removed before the retry, which then succeeds.
        var refused = await provider.OrderAsync(Order("ref-1", "nosuchproduct"), default);
        var mark = await _store.GetAsync(TheSslStoreStoreKeys.Service("ref-1"), default);
        var retried = await provider.OrderAsync(Order("ref-1"), default);

        Assert.Equal(PanelRefusalReason.PanelRejected, refused.Reason);
        Assert.Null(mark);
        Assert.Equal(PanelOperationOutcome.Done, retried.Outcome);
    }

    /// <summary>
    /// Placed keeps everything after its first colon, so ab:c survives whole. An empty id, a bare
    /// Placing or any unknown text all read as Placing with no order id.
    /// </summary>
    [Theory]
    [InlineData("Placed:ab:c", TheSslStoreOrderStage.Placed, "ab:c")]
    [InlineData("Placed:", TheSslStoreOrderStage.Placing, null)]
    [InlineData("Placing", TheSslStoreOrderStage.Placing, null)]
    [InlineData("garbage", TheSslStoreOrderStage.Placing, null)]
    public async Task Order_map_reads_the_stored_service_entry(string stored, TheSslStoreOrderStage stage, string? orderId)
    {
        await _store.SetAsync(TheSslStoreStoreKeys.Service("ref-1"), stored, default);

        Assert.Equal(new TheSslStoreOrderEntry(stage, orderId!), await new TheSslStoreOrderMapStore(_store).FindAsync("ref-1", default));
    }

    /// <summary>
    /// pending reads as an unconfirmed refund. requested: reads as confirmed whether or not an id
    /// follows, and an empty id reads as null.
    /// </summary>
    [Theory]
    [InlineData("pending", false, null)]
    [InlineData("requested:R42", true, "R42")]
    [InlineData("requested:", true, null)]
    public async Task Order_map_reads_the_stored_refund_mark(string stored, bool confirmed, string? refundId)
    {
        await _store.SetAsync(TheSslStoreStoreKeys.Refund("7"), stored, default);

        Assert.Equal(new TheSslStoreRefundMark(confirmed, refundId!), await new TheSslStoreOrderMapStore(_store).FindRefundAsync("7", default));
    }

    /// <summary>An API that holds order 7 in the given status and answers refunds and revocations as told.</summary>
    private static Recorded Api(string status, string refund = """{"RefundRequestID":"R1","isRefundApproved":false}""", string? refundStatus = null, string revoke = "{}") =>
        Recorded.Answering(path => path switch
        {
            "order/status/" => $$$"""{"TheSSLStoreOrderID":"7","OrderStatus":{"MajorStatus":"{{{status}}}"}}""",
            "order/refundrequest/" => refund,
            "order/refundstatus/" => refundStatus ?? refund,
            _ => revoke,
        });

    /// <summary>
    /// A body whose AuthResponse has isError set, which the provider handles as the API refusing
    /// the call.
    /// </summary>
    private const string Refused = """{"AuthResponse":{"isError":true}}""";

    [Fact]
    public async Task A_refund_is_asked_for_once_and_then_read_back_by_its_id()
    {
        // The request answers R1 unapproved, while the status read answers approved. So the second
        // cancel must go through the status read by id and not send a new request.
        var api = Api("pending", refundStatus: """{"RefundRequestID":"R1","isRefundApproved":true}""");
        var provider = Provider(api, _store);

        var first = await provider.CancelAsync(Action("7"), default);
        var mark = await _store.GetAsync(TheSslStoreStoreKeys.Refund("7"), default);
        var second = await provider.CancelAsync(Action("7"), default);

        // The first cancel is Pending and stores requested:R1. The second reads R1 back as
        // approved and answers AlreadyDone, with one refund request sent in all.
        Assert.Equal((PanelOperationOutcome.Pending, "requested:R1"), (first.Outcome, mark));
        Assert.Equal(PanelOperationOutcome.AlreadyDone, second.Outcome);
        Assert.Equal(1, api.Count("order/refundrequest/"));
    }

    [Fact]
    public async Task A_pending_refund_mark_adopts_a_refund_that_reached_the_API()
    {
        // This is a pending mark left by an interrupted call. The status read finds R9 approved,
        // so the provider adopts it, rewrites the mark to requested:R9 and sends no request.
        var api = Api("pending", """{"RefundRequestID":"R9","isRefundApproved":true}""");
        await _store.SetAsync(TheSslStoreStoreKeys.Refund("7"), "pending", default);

        var result = await Provider(api, _store).CancelAsync(Action("7"), default);

        Assert.Equal(PanelOperationOutcome.AlreadyDone, result.Outcome);
        Assert.Equal("requested:R9", await _store.GetAsync(TheSslStoreStoreKeys.Refund("7"), default));
        Assert.Equal(0, api.Count("order/refundrequest/"));
    }

    [Fact]
    public async Task A_refused_refund_drops_its_mark()
    {
        // A refused refund request maps to AlreadyInProgress and leaves no refund mark behind.
        var result = await Provider(Api("pending", Refused), _store).CancelAsync(Action("7"), default);

        Assert.Equal(PanelRefusalReason.AlreadyInProgress, result.Reason);
        Assert.Null(await _store.GetAsync(TheSslStoreStoreKeys.Refund("7"), default));
    }

    [Fact]
    public async Task A_revocation_is_asked_for_once_and_a_refused_or_failed_one_drops_its_mark()
    {
        // A refused revoke maps to AlreadyInProgress and leaves no mark. An HTML answer throws
        // TheSslStoreApiException out of RevokeAsync. The later run sending exactly one request
        // shows that neither case left a mark.
        var refusing = Api("active", revoke: Refused);
        var refused = await Provider(refusing, _store).RevokeAsync(Action("7"), default);
        var unmarked = await _store.GetAsync(TheSslStoreStoreKeys.Revoke("7"), default);
        await Assert.ThrowsAsync<TheSslStoreApiException>(
            () => Provider(Api("active", revoke: "<html></html>"), _store).RevokeAsync(Action("7"), default));
        var api = Api("active");
        var provider = Provider(api, _store);

        var first = await provider.RevokeAsync(Action("7"), default);
        var second = await provider.RevokeAsync(Action("7"), default);

        Assert.Equal((PanelRefusalReason.AlreadyInProgress, null), (refused.Reason, unmarked));
        // A successful revoke answers Pending both times, but the second sends nothing: the stored
        // mark alone answers the repeat.
        Assert.Equal((PanelOperationOutcome.Pending, PanelOperationOutcome.Pending), (first.Outcome, second.Outcome));
        Assert.Equal(1, api.Count("order/certificaterevokerequest/"));
    }

    [Fact]
    public async Task Jobs_refuse_an_order_whose_state_does_not_allow_them()
    {
        var provider = Provider(Sandbox(), _store);
        // One unissued OV order and one issued DV order share the store, so each job can be tried
        // against the wrong state.
        var pending = (await provider.OrderAsync(Order("ref-ov", "sandboxov"), default)).Value!.ProvisioningRef;
        var issued = (await provider.OrderAsync(Order("ref-dv"), default)).Value!.ProvisioningRef;

        // Download and Reissue need an issued certificate. Revoke refuses an unissued order as
        // NotRequestable, and cancelling an issued order gives AlreadyInProgress.
        Assert.Equal(PanelRefusalReason.CertificateNotIssued, (await provider.DownloadAsync(Account(pending), default)).Reason);
        Assert.Equal(PanelRefusalReason.CertificateNotIssued, (await provider.ReissueAsync(new(Server, new("S1", pending), Csr(), CommonName, Email, []), default)).Reason);
        Assert.Equal(PanelRefusalReason.NotRequestable, (await provider.RevokeAsync(Action(pending), default)).Reason);
        Assert.Equal(PanelRefusalReason.AlreadyInProgress, (await provider.CancelAsync(Action(issued), default)).Reason);
    }

    [Fact]
    public async Task A_refused_read_is_a_rejection_for_a_known_order_and_not_found_for_another()
    {
        var known = (await Provider(Sandbox(), _store).OrderAsync(Order("ref-1"), default)).Value!.ProvisioningRef;
        // Every call to this API is refused, status reads included.
        var refusing = Provider(Recorded.Answering(_ => Refused), _store);

        // A refusal for an order this store knows is PanelRejected. For an unknown id, or a blank
        // one, it is NotFound.
        Assert.Equal(PanelRefusalReason.PanelRejected, (await refusing.GetStatusAsync(Account(known), default)).Reason);
        Assert.Equal(PanelOperationOutcome.NotFound, (await refusing.GetStatusAsync(Account("999"), default)).Outcome);
        Assert.Equal(PanelOperationOutcome.NotFound, (await refusing.GetStatusAsync(Account(" "), default)).Outcome);
    }
}
