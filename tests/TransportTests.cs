/*
 * Checks how the plugin reaches the API: which host the mode and credentials select, how each
 * transport fault becomes a TheSslStoreApiFailureKind, and how the connection test reports an API
 * it cannot reach. Requests pass through Recorded, which either answers by path or runs a given
 * handler, and it keeps what was sent so the host can be read back.
 */
using System.Net;
using Hostpanel.Sdk.Plugins.Certificates;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.TheSslStore.Domain.Enums;
using Renrelia.Hostpanel.Plugins.TheSslStore.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.TheSslStore.Infrastructure;
using Renrelia.Hostpanel.Plugins.TheSslStore.Infrastructure.Configuration;
using static Renrelia.Hostpanel.Plugins.TheSslStore.Tests.Panel;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Tests;

/// <summary>The way to the API: the mode and credentials that choose it, and the faults met on it.</summary>
public sealed class TransportTests
{
    /// <summary>
    /// No mode selects the sandbox host and live selects the live one. Mode is matched
    /// case-sensitively, so Live sends nothing, as does a blank partner code, a token containing a
    /// space or a missing token.
    /// </summary>
    [Theory]
    [InlineData(null, PartnerCode, AuthToken, "sandbox-api.thesslstore.com")]
    [InlineData("live", PartnerCode, AuthToken, "api.thesslstore.com")]
    [InlineData("Live", PartnerCode, AuthToken, null)]
    [InlineData(null, " ", AuthToken, null)]
    [InlineData(null, PartnerCode, "tok en", null)]
    [InlineData(null, PartnerCode, null, null)]
    public async Task Mode_and_credentials_choose_the_host_or_send_nothing(string? mode, string? partnerCode, string? authToken, string? host)
    {
        var api = Recorded.Answering(_ => "[]");

        var result = await Provider(api, mode: mode)
            .ListProductsAsync(new CertificateCatalogContext(new PanelServerConnection("server-1", partnerCode, authToken)), default);

        // When nothing may be sent, no request is recorded and the provider refuses with
        // GatewayUnreachable.
        Assert.Equal(host, api.Sent.FirstOrDefault()?.Host);
        Assert.Equal(host is null ? PanelRefusalReason.GatewayUnreachable : null, result.Reason);
    }

    [Theory]
    [InlineData("deadline", TheSslStoreApiFailureKind.TimedOut)]
    [InlineData("no connection", TheSslStoreApiFailureKind.Unreachable)]
    [InlineData("503", TheSslStoreApiFailureKind.Unreachable)]
    [InlineData("404", TheSslStoreApiFailureKind.Unexpected)]
    [InlineData("large body", TheSslStoreApiFailureKind.Unexpected)]
    [InlineData("other host", TheSslStoreApiFailureKind.Unexpected)]
    [InlineData("not the answer", TheSslStoreApiFailureKind.Unexpected)]
    public async Task The_sender_turns_each_fault_into_its_failure_kind(string fault, TheSslStoreApiFailureKind kind)
    {
        var api = new Recorded(async (request, ct) =>
        {
            // The deadline case waits until its token is cancelled, so only the client's 200 ms
            // limit can end it, and that is reported as TimedOut.
            if (fault == "deadline")
                await Task.Delay(Timeout.Infinite, ct);
            return fault switch
            {
                "no connection" => throw new HttpRequestException("refused"),
                "503" => Recorded.Answer(request, "{}", HttpStatusCode.ServiceUnavailable),
                "404" => Recorded.Answer(request, "{}", HttpStatusCode.NotFound),
                "large body" => Recorded.Answer(request, new string(' ', 100) + "{}"),
                "other host" => Recorded.Answer(new HttpRequestMessage(HttpMethod.Post, "https://elsewhere.example/rest/"), "{}"),
                _ => Recorded.Answer(request, "<html></html>"),
            };
        });
        // The client is built directly rather than through the provider, so each fault surfaces as
        // an exception whose Kind can be checked.
        var client = new TheSslStoreApiClient(
            new HttpClient(api), TheSslStoreEndpoint.TryCreate(Server, TheSslStoreMode.Sandbox)!, TimeProvider.System,
            NullLogger.Instance, new TheSslStoreLimits(TimeSpan.FromMilliseconds(200), 64));

        var failure = await Assert.ThrowsAsync<TheSslStoreApiException>(() => client.GetOrderAsync("7", default));

        Assert.Equal(kind, failure.Kind);
    }

    [Fact]
    public async Task The_connection_test_fails_when_the_API_cannot_be_reached()
    {
        // Every request throws, so the connection test must report Failed rather than Rejected.
        var api = new Recorded((_, _) => throw new HttpRequestException("refused"));

        Assert.Equal(PanelConnectionOutcome.Failed, (await Provider(api).TestServerConnectionAsync(new(Server), default)).Outcome);
    }
}
