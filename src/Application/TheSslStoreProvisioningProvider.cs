/*
 * Each certificate request goes through OnAccountAsync, which turns the plugin's "mode" setting
 * and the server connection into a TheSSLStore endpoint. It then builds an API client and passes
 * it to one of four operation objects: catalogue, orders, certificates or termination. Every
 * operation except the catalogue calls also receives the same order map, which is backed by the
 * plugin store. When the mode or endpoint cannot be built, the method returns the caller's
 * fallback result and sends no request. RenewAsync first resolves the previous order id from its
 * provisioning reference and places a new order against it.
 */
using System.Text.Json;

using Renrelia.Hostpanel.Plugins.TheSslStore.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.TheSslStore.Domain;
using Renrelia.Hostpanel.Plugins.TheSslStore.Infrastructure;
using Renrelia.Hostpanel.Plugins.TheSslStore.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.TheSslStore.Infrastructure.Storage;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

using Hostpanel.Sdk.Base;
using Hostpanel.Sdk.Plugins.Certificates;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.Store;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Application;

/// <summary>
/// The TheSSLStore plugin behaviour. It provisions certificates through the TheSSLStore web API:
/// the product catalogue, placing and finding orders, the order status, the issued certificate,
/// reissues, renewals that reuse the previous order, revoking an issued certificate, and the
/// refund that cancelling an order applies for.
/// </summary>
public sealed class TheSslStoreProvisioningProvider : ProvisioningProviderBase, IProvisioningCertificatePlugin
{
    /// <summary>The plugin id, which keys the provider and its stored settings.</summary>
    public const string PluginId = "thesslstore";

    /// <summary>
    /// The transport supplies a new HTTP client for every call made through OnAccountAsync; no
    /// client is kept between calls.
    /// </summary>
    private readonly IPanelTransport _transport;
    /// <summary>
    /// This clock is handed to each API client; the public constructor passes the system clock,
    /// while the internal one lets a caller supply another.
    /// </summary>
    private readonly TimeProvider _time;

    /// <summary>
    /// A single map instance serves every operation, so per-order marks such as pending revocations
    /// and refunds written by one call are visible to later calls.
    /// </summary>
    private readonly ITheSslStoreOrderMap _map;
    private readonly TheSslStoreCatalogOperations _catalog;
    private readonly TheSslStoreOrderOperations _orders;
    private readonly TheSslStoreCertificateOperations _certificates;
    private readonly TheSslStoreTerminationOperations _termination;

    /// <summary>Initialises the TheSSLStore plugin.</summary>
    public TheSslStoreProvisioningProvider(
        IConfiguration configuration,
        ILogger<TheSslStoreProvisioningProvider> logger,
        IPanelTransport transport,
        IPluginStore store)
        : this(configuration, logger, transport, store, TimeProvider.System)
    {
    }

    /// <summary>
    /// All collaborators are built here, so the public constructor only has to choose the clock.
    /// </summary>
    internal TheSslStoreProvisioningProvider(
        IConfiguration configuration,
        ILogger<TheSslStoreProvisioningProvider> logger,
        IPanelTransport transport,
        IPluginStore store,
        TimeProvider time)
        : base(PluginId, configuration, logger)
    {
        _transport = transport;
        _time = time;

        // The order map persists through the injected plugin store, so its marks outlive this
        // provider instance.
        _map = new TheSslStoreOrderMapStore(store);
        _catalog = new TheSslStoreCatalogOperations(logger);
        _orders = new TheSslStoreOrderOperations(logger);
        _certificates = new TheSslStoreCertificateOperations(logger);
        _termination = new TheSslStoreTerminationOperations(logger);
    }

    /// <inheritdoc />
    public Task<ValueResult<IReadOnlyList<CertificateProduct>, PanelRefusalReason>> ListProductsAsync(
        CertificateCatalogContext context,
        CancellationToken ct) =>
        OnAccountAsync(
            context.Server,
            Denied<IReadOnlyList<CertificateProduct>>(),
            api => _catalog.ListAsync(api, GetConfig("currency"), ct));

    /// <inheritdoc />
    public Task<ValueResult<CertificateOrderState, PanelRefusalReason>> OrderAsync(
        CertificateOrderContext context,
        CancellationToken ct) =>
        OnAccountAsync(
            context.Server,
            Denied<CertificateOrderState>(),
            api => _orders.OrderAsync(api, _map, context, null, ct));

    /// <inheritdoc />
    public Task<ValueResult<CertificateOrderState, PanelRefusalReason>> FindOrderAsync(
        CertificateFindContext context,
        CancellationToken ct) =>
        OnAccountAsync(context.Server, Denied<CertificateOrderState>(), api => _orders.FindAsync(api, _map, context, ct));

    /// <inheritdoc />
    public Task<ValueResult<CertificateOrderState, PanelRefusalReason>> GetStatusAsync(
        PanelAccountContext context,
        CancellationToken ct) =>
        OnAccountAsync(
            context.Server,
            Denied<CertificateOrderState>(),
            api => _orders.GetStatusAsync(api, _map, context.Service, ct));

    /// <inheritdoc />
    public Task<ValueResult<IssuedCertificate, PanelRefusalReason>> DownloadAsync(
        PanelAccountContext context,
        CancellationToken ct) =>
        OnAccountAsync(
            context.Server,
            Denied<IssuedCertificate>(),
            api => _certificates.DownloadAsync(api, _map, context.Service, ct));

    /// <inheritdoc />
    public Task<ValueResult<CertificateOrderState, PanelRefusalReason>> ReissueAsync(
        CertificateReissueContext context,
        CancellationToken ct) =>
        OnAccountAsync(
            context.Server,
            Denied<CertificateOrderState>(),
            api => _certificates.ReissueAsync(api, _map, context, ct));

    /// <inheritdoc />
    public Task<ValueResult<CertificateOrderState, PanelRefusalReason>> RenewAsync(
        CertificateRenewContext context,
        CancellationToken ct)
    {
        // A renewal reuses the previous order, so a reference that yields no order id ends with
        // NotFound before settings are read or anything is sent.
        var previousOrderId = TheSslStoreOrderReads.OrderIdOf(context.PreviousProvisioningRef);
        if (previousOrderId is null)
            return Task.FromResult(ValueResult<CertificateOrderState, PanelRefusalReason>.NotFound());

        // The renewal passes previousOrderId as the fourth OrderAsync argument, where a fresh
        // order passes null, and it takes the server from the inner order context.
        return OnAccountAsync(
            context.Order.Server,
            Denied<CertificateOrderState>(),
            api => _orders.OrderAsync(api, _map, context.Order, previousOrderId, ct));
    }

    /// <inheritdoc />
    public Task<PanelActionResult> CancelAsync(CertificateActionContext context, CancellationToken ct) =>
        OnAccountAsync(
            context.Server, DeniedAction(),
            api => _termination.CancelAsync(api, _map, context, ct));

    /// <inheritdoc />
    public Task<PanelActionResult> RevokeAsync(CertificateActionContext context, CancellationToken ct) =>
        OnAccountAsync(
            context.Server, DeniedAction(),
            api => _termination.RevokeAsync(api, _map, context, ct));

    /// <inheritdoc />
    public Task<PanelConnectionTestResult> TestServerConnectionAsync(
        PanelTestConnectionContext context,
        CancellationToken ct) =>
        OnAccountAsync(
            context.Server,
            PanelConnectionTestResult.Failed(PanelConnectionOutcome.InvalidCredentials),
            api => _catalog.TestAsync(api, ct));

    /// <summary>
    /// This is the fallback used for action methods when the account settings are unusable,
    /// reported as GatewayUnreachable.
    /// </summary>
    private static PanelActionResult DeniedAction() =>
        PanelActionResult.Refused(PanelRefusalReason.GatewayUnreachable);

    /// <summary>
    /// This is the same GatewayUnreachable refusal, typed for methods that return a value.
    /// </summary>
    private static ValueResult<T, PanelRefusalReason> Denied<T>()
        where T : class =>
        ValueResult<T, PanelRefusalReason>.Refused(PanelRefusalReason.GatewayUnreachable);

    /// <summary>
    /// The unusable value is returned unchanged when no endpoint can be built; otherwise the
    /// delegate's task is returned as-is, so its results and exceptions reach the caller directly.
    /// </summary>
    private Task<TResult> OnAccountAsync<TResult>(
        PanelServerConnection server,
        TResult unusable,
        Func<ITheSslStoreApi, Task<TResult>> run)
    {
        // The mode is parsed on every call, so a changed setting applies to the next request; a
        // mode that does not parse skips endpoint creation entirely.
        var mode = TheSslStoreModes.Parse(GetConfig("mode"));
        // TryCreate yields null when the server lacks a usable partner code or auth token, and the
        // log below reports that case as well as a missing mode.
        var endpoint = mode is null ? null : TheSslStoreEndpoint.TryCreate(server, mode.Value);
        if (endpoint is null)
        {
            Logger.LogWarning(
                "TheSSLStore server {ServerId} has no usable partner code, auth token or mode setting; nothing was sent.",
                server.ServerId);
            // Each caller picks its own fallback: for example, a connection test gets
            // Failed(InvalidCredentials), while the other methods get a GatewayUnreachable
            // refusal.
            return Task.FromResult(unusable);
        }

        // Each call creates a new client with the default limits from a freshly created transport
        // client, the shared clock and this provider's logger.
        var client = new TheSslStoreApiClient(
            _transport.CreateClient(), endpoint, _time, Logger, TheSslStoreLimits.Default);
        return run(client);
    }
}
