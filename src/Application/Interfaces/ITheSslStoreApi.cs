using Hostpanel.Sdk.Plugins.Certificates;
using Renrelia.Hostpanel.Plugins.TheSslStore.Domain;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Application.Interfaces;

/// <summary>
/// The TheSSLStore REST API calls the operations make. A refusal by the API comes back as a refused
/// result; a transport or protocol fault is thrown as a TheSslStoreApiException.
/// </summary>
internal interface ITheSslStoreApi
{
    Task<TheSslStoreResult<IReadOnlyList<TheSslStoreProduct>>> QueryProductsAsync(int productType, CancellationToken ct);

    Task<TheSslStoreResult<TheSslStoreOrder>> PlaceOrderAsync(CertificateOrderContext order, string? renewalOf, CancellationToken ct);

    Task<TheSslStoreResult<TheSslStoreOrder>> GetOrderAsync(string orderId, CancellationToken ct);

    Task<TheSslStoreResult<TheSslStoreOrder>> FindOrderAsync(string customOrderId, CancellationToken ct);

    Task<TheSslStoreResult<IReadOnlyList<string>>> DownloadAsync(string orderId, CancellationToken ct);

    Task<TheSslStoreResult<TheSslStoreOrder>> ReissueAsync(string orderId, CertificateReissueContext reissue, bool isWildcard, CancellationToken ct);

    Task<TheSslStoreResult<TheSslStoreRefund>> RequestRefundAsync(string orderId, string reason, CancellationToken ct);

    Task<TheSslStoreResult<TheSslStoreRefund>> GetRefundAsync(string orderId, string refundRequestId, CancellationToken ct);

    Task<TheSslStoreResult<TheSslStoreOrder>> RequestRevokeAsync(string orderId, CancellationToken ct);
}
