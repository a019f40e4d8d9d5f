using System.Text.Json;

using System.Net;

using System.Text;
using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.TheSslStore.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.TheSslStore.Domain.Enums;
using Renrelia.Hostpanel.Plugins.TheSslStore.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.TheSslStore.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.TheSslStore.Infrastructure.Dtos;
using Microsoft.Extensions.Logging;
using Domain = Renrelia.Hostpanel.Plugins.TheSslStore.Domain;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Infrastructure;

/// <summary>
/// Speaks to <c>theSSLStore</c> over its JSON REST API.
/// </summary>
/// <remarks>
/// A single instance serves every operation. State: the credentials from
/// <see cref="TheSslStoreEndpoint"/>. Concurrency: the instance holds nothing
/// mutable, so callers may share it; concurrent callers each raise their own
/// request. Lifetime: the <see cref="HttpClient"/> belongs to the host, and the
/// client disposes nothing. Failure: every transport or protocol fault surfaces as a
/// <see cref="TheSslStoreApiException"/>; the API's own refusal
/// (<c>AuthResponse.IsError</c>) does not, and comes back to the caller as
/// <see cref="Domain.TheSslStoreResult{TValue}.Refuse"/>.
/// </remarks>
internal sealed class TheSslStoreApiClient : ITheSslStoreApi
{
    private readonly TheSslStoreSender _sender;
    private readonly TheSslStoreEndpoint _endpoint;

    /// <summary>Builds a client.</summary>
    public TheSslStoreApiClient(
        HttpClient client,
        TheSslStoreEndpoint endpoint,
        TimeProvider time,
        ILogger logger,
        TheSslStoreLimits limits)
    {
        _endpoint = endpoint;
        _sender = new TheSslStoreSender(client, endpoint, logger, limits, time);
    }

    /// <summary>Raises a request for one kind of product.</summary>
    public async Task<Domain.TheSslStoreResult<IReadOnlyList<Domain.TheSslStoreProduct>>> QueryProductsAsync(int productType, CancellationToken ct)
    {
        var request = new TheSslStoreProductQueryWire { AuthRequest = _endpoint.Authentication(), ProductType = productType };
        var text = await _sender.SendAsync("product query", "product/query/", request, ct);
        var products = ReadProducts("product query", text);
        if (products.Any(IsRefusal))
        {
            return Domain.TheSslStoreResult<IReadOnlyList<Domain.TheSslStoreProduct>>.Refuse();
        }

        return Domain.TheSslStoreResult<IReadOnlyList<Domain.TheSslStoreProduct>>.Accept(
            products.Select(product => TheSslStoreWireMapper.ToProduct(product, productType)).ToList());
    }

    /// <summary>Places a new order for the given context.</summary>
    public async Task<Domain.TheSslStoreResult<Domain.TheSslStoreOrder>> PlaceOrderAsync(
        global::Hostpanel.Sdk.Plugins.Certificates.CertificateOrderContext order,
        string? renewalOf,
        CancellationToken ct)
    {
        var request = TheSslStoreWireMapper.ToNewOrder(_endpoint.Authentication(), order, renewalOf);
        return await OrderCallAsync("new order", "order/neworder/", request, ct);
    }

    /// <summary>Reports the state of the order with the given API identifier.</summary>
    public Task<Domain.TheSslStoreResult<Domain.TheSslStoreOrder>> GetOrderAsync(string orderId, CancellationToken ct)
    {
        var request = new TheSslStoreOrderLookupWire { AuthRequest = _endpoint.Authentication(), TheSslStoreOrderId = orderId };
        return OrderCallAsync("order status", "order/status/", request, ct);
    }

    /// <summary>Looks an order up by its custom identifier instead of the API's own.</summary>
    public Task<Domain.TheSslStoreResult<Domain.TheSslStoreOrder>> FindOrderAsync(
        string customOrderId,
        CancellationToken ct)
    {
        var request = new TheSslStoreOrderLookupWire { AuthRequest = _endpoint.Authentication(), CustomOrderId = customOrderId };
        return OrderCallAsync("order status", "order/status/", request, ct);
    }

    /// <summary>Fetches an issued order and returns the content of each of its certificate files.</summary>
    public async Task<Domain.TheSslStoreResult<IReadOnlyList<string>>> DownloadAsync(string orderId, CancellationToken ct)
    {
        var request = new TheSslStoreOrderLookupWire { AuthRequest = _endpoint.Authentication(), TheSslStoreOrderId = orderId };
        var text = await _sender.SendAsync("download", "order/download/", request, ct);
        var download = Read<TheSslStoreDownloadWire>("download", text);
        if (IsRefusal(download))
        {
            return Domain.TheSslStoreResult<IReadOnlyList<string>>.Refuse();
        }

        return Domain.TheSslStoreResult<IReadOnlyList<string>>.Accept(
            (download.Certificates ?? []).Select(file => file.FileContent).OfType<string>().ToList());
    }

    /// <summary>Asks for a reissue of the given order against the given CSR.</summary>
    public Task<Domain.TheSslStoreResult<Domain.TheSslStoreOrder>> ReissueAsync(
        string orderId,
        global::Hostpanel.Sdk.Plugins.Certificates.CertificateReissueContext reissue,
        bool isWildcard,
        CancellationToken ct)
    {
        var request = TheSslStoreWireMapper.ToReissue(_endpoint.Authentication(), orderId, reissue, isWildcard);
        return OrderCallAsync("reissue", "order/reissue/", request, ct);
    }

    /// <summary>Asks for a refund of the given order, with the given reason.</summary>
    public Task<Domain.TheSslStoreResult<Domain.TheSslStoreRefund>> RequestRefundAsync(
        string orderId,
        string reason,
        CancellationToken ct)
    {
        var request = new TheSslStoreOrderLookupWire { AuthRequest = _endpoint.Authentication(), TheSslStoreOrderId = orderId, RefundReason = reason };
        return RefundCallAsync("refund request", "order/refundrequest/", request, ct);
    }

    /// <summary>Reports the state of the given refund request of the given order.</summary>
    public Task<Domain.TheSslStoreResult<Domain.TheSslStoreRefund>> GetRefundAsync(string orderId, string refundRequestId, CancellationToken ct)
    {
        var request = new TheSslStoreOrderLookupWire { AuthRequest = _endpoint.Authentication(), TheSslStoreOrderId = orderId, RefundRequestId = refundRequestId };
        return RefundCallAsync("refund status", "order/refundstatus/", request, ct);
    }

    /// <summary>Asks the API to revoke the given order's certificate.</summary>
    public Task<Domain.TheSslStoreResult<Domain.TheSslStoreOrder>> RequestRevokeAsync(string orderId, CancellationToken ct)
    {
        var request = new TheSslStoreOrderLookupWire { AuthRequest = _endpoint.Authentication(), TheSslStoreOrderId = orderId };
        return OrderCallAsync("revoke", "order/certificaterevokerequest/", request, ct);
    }

    /// <summary>
    /// Whether <paramref name="answer"/> is the API's own refusal, carried in
    /// <see cref="TheSslStoreAnswerWire.AuthResponse"/>.
    /// </summary>
    private static bool IsRefusal(TheSslStoreAnswerWire answer) => answer.AuthResponse?.IsError == true;

    /// <summary>Decodes one answer of the API into its wire model.</summary>
    /// <remarks>State: none. A malformed reply is translated into one
    /// recognizable failure so the caller has to handle it.</remarks>
    private static TWire Read<TWire>(string operation, string text) where TWire : TheSslStoreAnswerWire
    {
        try
        {
            return JsonSerializer.Deserialize<TWire>(text, TheSslStoreJson.ReadOptions) ?? throw new TheSslStoreApiException(TheSslStoreApiFailureKind.Unexpected, operation, "the answer is empty");
        }
        catch (JsonException)
        {
            throw new TheSslStoreApiException(TheSslStoreApiFailureKind.Unexpected, operation, "the answer is not the expected JSON");
        }
    }

    /// <summary>
    /// Decodes the product query's answer, either a bare JSON array of products
    /// or a single product object.
    /// </summary>
    /// <remarks>State: none. Any other shape is refused as a protocol fault.</remarks>
    private static List<TheSslStoreProductWire> ReadProducts(string operation, string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Array)
            {
                return root.Deserialize<List<TheSslStoreProductWire>>(TheSslStoreJson.ReadOptions) ?? [];
            }

            if (root.ValueKind == JsonValueKind.Object &&
                root.Deserialize<TheSslStoreProductWire>(TheSslStoreJson.ReadOptions) is { } product)
            {
                return [product];
            }

            throw new TheSslStoreApiException(TheSslStoreApiFailureKind.Unexpected, operation, "the answer is not the expected JSON");
        }
        catch (JsonException)
        {
            throw new TheSslStoreApiException(TheSslStoreApiFailureKind.Unexpected, operation, "the answer is not the expected JSON");
        }
    }

    /// <summary>Raises a call whose answer is an order.</summary>
    /// <remarks>State: none. An API refusal comes back as
    /// <see cref="Domain.TheSslStoreResult{TValue}.Refuse"/>; a failure in
    /// transport does not.</remarks>
    private async Task<Domain.TheSslStoreResult<Domain.TheSslStoreOrder>> OrderCallAsync(string operation, string path, object body, CancellationToken ct)
    {
        var text = await _sender.SendAsync(operation, path, body, ct);
        var answer = Read<TheSslStoreOrderWire>(operation, text);
        return IsRefusal(answer)
            ? Domain.TheSslStoreResult<Domain.TheSslStoreOrder>.Refuse()
            : Domain.TheSslStoreResult<Domain.TheSslStoreOrder>.Accept(TheSslStoreWireMapper.ToOrder(answer));
    }

    /// <summary>Raises a call whose answer is a refund.</summary>
    /// <remarks>State: none. An API refusal comes back as
    /// <see cref="Domain.TheSslStoreResult{TValue}.Refuse"/>; a failure in
    /// transport does not.</remarks>
    private async Task<Domain.TheSslStoreResult<Domain.TheSslStoreRefund>> RefundCallAsync(
        string operation,
        string path,
        object body,
        CancellationToken ct)
    {
        var text = await _sender.SendAsync(operation, path, body, ct);
        var answer = Read<TheSslStoreOrderWire>(operation, text);
        return IsRefusal(answer)
            ? Domain.TheSslStoreResult<Domain.TheSslStoreRefund>.Refuse()
            : Domain.TheSslStoreResult<Domain.TheSslStoreRefund>.Accept(TheSslStoreWireMapper.ToRefund(answer));
    }
}

/// <summary>The one serializer setup every call of the API shares.</summary>
/// <remarks>State: two immutable options. <see cref="WriteOptions"/> omits
/// null optional members from request bodies.</remarks>
internal static class TheSslStoreJson
{
    /// <summary>Reading, with the serializer's defaults.</summary>
    public static readonly JsonSerializerOptions ReadOptions = new();

    /// <summary>Writing, omitting members that are null.</summary>
    public static readonly JsonSerializerOptions WriteOptions = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
}

/// <summary>
/// Carries one JSON request to the API and reads its reply back under the plugin
/// budget, translating every failure of the machinery into a
/// <see cref="TheSslStoreApiException"/>.
/// </summary>
/// <remarks>
/// State: none beyond the dependencies it was built with; the parent client
/// holds one sender for all its calls.
/// Concurrency: stateless, so safe across concurrent callers.
/// Lifetime: the <see cref="HttpClient"/> is the host's to manage and is never
/// disposed here.
/// Failure: any fault bubbles as a <see cref="TheSslStoreApiException"/>;
/// the API's own refusal does not and is its caller's concern.
/// </remarks>
internal sealed class TheSslStoreSender
{
    private const string JsonMediaType = "application/json";

    /// <summary>The host-owned client every request travels on.</summary>
    private readonly HttpClient _client;

    /// <summary>Shared HTTP fault translator and bounded response reader.</summary>
    private readonly global::Hostpanel.Sdk.Plugins.Http.PluginHttp _http;

    /// <summary>Endpoints and headers the call is raised against.</summary>
    private readonly TheSslStoreEndpoint _endpoint;

    /// <summary>Written through; never holds a secret - the request body never reaches it.</summary>
    private readonly ILogger _logger;

    /// <summary>Response-size and wall-clock deadlines applied to the call and its read.</summary>
    private readonly TheSslStoreLimits _limits;

    /// <summary>Creates a sender that raises its requests on the given, host-owned client.</summary>
    public TheSslStoreSender(
        HttpClient client,
        TheSslStoreEndpoint endpoint,
        ILogger logger,
        TheSslStoreLimits limits,
        TimeProvider time)
    {
        _client = client;
        _http = new global::Hostpanel.Sdk.Plugins.Http.PluginHttp(time);
        _endpoint = endpoint;
        _logger = logger;
        _limits = limits;
    }

    /// <summary>POSTs one JSON body and returns the text of the reply.</summary>
    /// <param name="operation">Names the exchange in any failure message.</param>
    /// <param name="path">Relative path the body is raised against.</param>
    /// <param name="body">The request object serialized to JSON as-is.</param>
    /// <param name="ct">Cancellation token linked with the call deadline.</param>
    /// <returns>The reply, returned as text for the caller to decode.</returns>
    /// <remarks>
    /// State: none. Sends UTF-8 JSON content. A status other than 200 or 202 is
    /// a failure and is never retried. An HTTP-level error here is not to be
    /// confused with the API's own <c>AuthResponse.IsError</c> refusal, which is
    /// parsed elsewhere.
    /// </remarks>
    /// <exception cref="TheSslStoreApiException">Thrown for any transport or protocol fault.</exception>
    public async Task<string> SendAsync(string operation, string path, object body, CancellationToken ct)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post, _endpoint.Resolve(path))
        {
            Content = new StringContent(
                JsonSerializer.Serialize(body, body.GetType(), TheSslStoreJson.WriteOptions),
                Encoding.UTF8,
                JsonMediaType),
        };

        HttpResponseMessage response;
        try
        {
            message.Headers.Accept.Add(new global::System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(JsonMediaType));
            response = await _http.SendAsync(_client, message, _limits.Deadline, ct);
        }
        catch (global::Hostpanel.Sdk.Plugins.Http.PluginHttpException fault)
        {
            throw Translate(operation, null, fault);
        }
        using (response)
        {
            try
            {
                RequireApiAnswer(operation, response);
                var bytes = await _http.ReadBoundedAsync(response, _limits.MaxBodyBytes, _limits.Deadline, ct);
                _logger.LogDebug("TheSSLStore {Operation} answered HTTP {Status}.", operation, (int)response.StatusCode);
                return Encoding.UTF8.GetString(bytes);
            }
            catch (global::Hostpanel.Sdk.Plugins.Http.PluginHttpException fault)
            {
                throw Translate(operation, response.StatusCode, fault);
            }
        }
    }

    /// <summary>Maps the plugin's HTTP fault kind onto the gateway's exception taxonomy.</summary>
    private static TheSslStoreApiException Translate(string operation, System.Net.HttpStatusCode? status, global::Hostpanel.Sdk.Plugins.Http.PluginHttpException exception) =>
        exception.Fault switch
        {
            global::Hostpanel.Sdk.Plugins.Enums.PluginHttpFault.ResponseTooLarge =>
                Unexpected(operation, status, "the answer is larger than the plugin reads"),
            global::Hostpanel.Sdk.Plugins.Enums.PluginHttpFault.RedirectedAway =>
                Unexpected(operation, status, "the answer did not come from the API's address"),
            global::Hostpanel.Sdk.Plugins.Enums.PluginHttpFault.TimedOut =>
                new TheSslStoreApiException(TheSslStoreApiFailureKind.TimedOut, operation, "the API did not answer within the deadline"),
            global::Hostpanel.Sdk.Plugins.Enums.PluginHttpFault.TransportFailed =>
                new TheSslStoreApiException(TheSslStoreApiFailureKind.Unreachable, operation, "the API could not be reached"),
            _ => throw new InvalidOperationException("Unknown HTTP fault."),
        };

    /// <summary>Wraps a protocol and size fault into the gateway's unexpected kind, optionally with status.</summary>
    private static TheSslStoreApiException Unexpected(string operation, System.Net.HttpStatusCode? status, string problem) =>
        status is { } code
            ? new TheSslStoreApiException(TheSslStoreApiFailureKind.Unexpected, operation, code, problem)
            : new TheSslStoreApiException(TheSslStoreApiFailureKind.Unexpected, operation, problem);

    /// <summary>Confirms the answer came from the API's host and carries an accepted status.</summary>
    /// <remarks>State: none. Only 200 and 202 are accepted; a 5xx status counts
    /// as unreachable, any other as unexpected.</remarks>
    private void RequireApiAnswer(string operation, HttpResponseMessage response)
    {
        global::Hostpanel.Sdk.Plugins.Http.PluginHttp.EnsureFinalHost(response, _endpoint.BaseAddress);
        if (response.StatusCode is not (System.Net.HttpStatusCode.OK or System.Net.HttpStatusCode.Accepted))
        {
            var not5xx = (int)response.StatusCode < 500;
            throw new TheSslStoreApiException(
                not5xx ? TheSslStoreApiFailureKind.Unexpected : TheSslStoreApiFailureKind.Unreachable, operation, response.StatusCode, "the API did not answer 200 or 202");
        }
    }
}
