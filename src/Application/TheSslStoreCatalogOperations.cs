/*
 * Builds the certificate product catalogue from TheSSLStore and checks that the API answers.
 * ListAsync parses the currency setting, queries the products of each type in
 * TheSslStoreProductTypes.Queried through the same api instance, and hands the combined list to
 * TheSslStoreCatalog.Build. TestAsync sends one domain-validated product query as a probe. No
 * state is shared between the two methods except the logger.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Hostpanel.Sdk.Plugins.Certificates;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Renrelia.Hostpanel.Plugins.TheSslStore.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.TheSslStore.Domain;
using Renrelia.Hostpanel.Plugins.TheSslStore.Domain.Enums;
using Renrelia.Hostpanel.Plugins.TheSslStore.Domain.Exceptions;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Application;

/// <summary>
/// Lists the product catalogue and proves the connection.
///
/// The catalogue is queried once per product type named by
/// <see cref="TheSslStoreProductTypes.Queried"/>. A failed query on one type fails the
/// whole listing.
/// </summary>
internal sealed class TheSslStoreCatalogOperations
{
    private readonly ILogger _logger;

    public TheSslStoreCatalogOperations(ILogger logger)
    {
        _logger = logger;
    }

    public async Task<ValueResult<IReadOnlyList<CertificateProduct>, PanelRefusalReason>> ListAsync(
        ITheSslStoreApi api,
        string currencySetting,
        CancellationToken ct)
    {
        // A null currency does not stop the listing; it is passed on to TheSslStoreCatalog.Build
        // as null.
        var currency = TheSslStoreCurrencies.Parse(currencySetting);
        if (currency is null)
            _logger.LogWarning(
                "The TheSSLStore currency setting is not an ISO 4217 code; the catalogue is listed without costs.");

        var products = new List<TheSslStoreProduct>();
        foreach (var productType in TheSslStoreProductTypes.Queried)
        {
            var queried = await api.QueryProductsAsync(productType, ct);
            // A null Value is a refused query; the products already gathered from earlier types
            // are dropped and nothing partial is returned.
            if (queried.Value is not { } typed)
            {
                _logger.LogWarning(
                    "TheSSLStore refused the product query of type {ProductType}.", productType);
                return ValueResult<IReadOnlyList<CertificateProduct>, PanelRefusalReason>.Refused(
                    PanelRefusalReason.PanelUnavailable);
            }

            products.AddRange(typed);
        }

        // Products of all queried types reach Build in query order, in one list.
        return ValueResult<IReadOnlyList<CertificateProduct>, PanelRefusalReason>.Done(
            TheSslStoreCatalog.Build(products, currency));
    }

    public async Task<PanelConnectionTestResult> TestAsync(
        ITheSslStoreApi api,
        CancellationToken ct)
    {
        try
        {
            // The probe uses the same query as ListAsync, so a passing test means at least that
            // product type can be listed.
            var probe = await api.QueryProductsAsync(TheSslStoreProductTypes.DomainValidated, ct);
            // A refused answer means the API was reached but said no (Rejected); an API exception
            // below means the call itself failed (Failed); any other exception type is not caught.
            return probe.IsRefused
                ? PanelConnectionTestResult.Failed(PanelConnectionOutcome.Rejected)
                : PanelConnectionTestResult.Connected();
        }
        catch (TheSslStoreApiException exception)
        {
            _logger.LogWarning("TheSSLStore connection test failed: {Kind}.", exception.Kind);
            return PanelConnectionTestResult.Failed(PanelConnectionOutcome.Failed);
        }
    }
}
