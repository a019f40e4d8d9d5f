namespace Renrelia.Hostpanel.Plugins.TheSslStore.Domain;

/// <summary>
/// The outcome of a refund request: the request id and whether the refund
/// was approved.
/// </summary>
public sealed record TheSslStoreRefund(string RefundRequestId, bool IsApproved);

/// <summary>
/// The confirmation of a pending refund: whether the provider has now agreed,
/// and the refund request id.
/// </summary>
public sealed record TheSslStoreRefundMark(bool IsConfirmed, string RefundRequestId);
