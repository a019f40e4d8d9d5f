using System;
using System.Collections.Generic;
using System.Linq;
using Hostpanel.Sdk.Plugins.Certificates;
using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.TheSslStore.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Domain;

/// <summary>
/// The product catalogue the plugin offers: the provider's catalogue reduced to the products that have a
/// code, a name and at least one term, turned into the panel's shape.
/// </summary>
public static class TheSslStoreCatalog
{
    /// <summary>
    /// Reduces the provider's products to the ones the panel can offer.
    /// </summary>
    public static IReadOnlyList<CertificateProduct> Build(IEnumerable<TheSslStoreProduct> products, string currency)
    {
        // Codes are recorded after trimming, so " ABC" and "ABC" are the same product.
        var codes = new HashSet<string>(StringComparer.Ordinal);
        var catalogue = new List<CertificateProduct>();

        foreach (var product in products)
        {
            var productCode = product.Code.Trim();
            var productName = product.Name.Trim();

            // Terms are the distinct positive month counts in ascending order, so terms[0] is the
            // shortest; prices at 24, 12, 12 and 0 months give [12, 24].
            var terms = product.Prices.Select(static price => price.Months).Where(static months => months > 0).Distinct().Order().ToList();

            // Codes compare ordinally; the first product with a given code stands.
            if (productCode.Length != 0 && productName.Length != 0 && terms.Count != 0 && codes.Add(productCode))
            {
                catalogue.Add(ToProduct(product, productCode, productName, terms, currency));
            }
        }

        return catalogue;
    }

    private static CertificateProduct ToProduct(TheSslStoreProduct product, string code, string name, List<int> terms, string currency)
    {
        // Wildcard takes precedence when a product is flagged both wildcard and SAN.
        var coverage = product.IsWildcard ? CertificateCoverage.Wildcard : product.IsSanEnabled ? CertificateCoverage.San : CertificateCoverage.Single;
        var sanBudget = product.IsSanEnabled ? 24 : 0;

        // The cost is the cheapest non-negative price for the shortest term.
        var shortest = terms[0];
        // Min over nullable decimals gives null when nothing qualifies, for example only negative
        // prices at the shortest term; the product is then still listed, without a cost.
        var shortestCost = product.Prices.Where(price => price.Months == shortest && price.Price >= 0m).Select(static price => (decimal?)price.Price).Min();

        // Cost and currency are set together or both left null.
        var offerable = shortestCost.HasValue && currency is not null;

        return new CertificateProduct(code, name, TheSslStoreProductTypes.LevelOf(product.ProductType), coverage, sanBudget, terms)
        {
            Cost = offerable ? shortestCost : null,
            Currency = offerable ? currency : null,
        };
    }
}
