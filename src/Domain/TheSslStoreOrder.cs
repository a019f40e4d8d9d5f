namespace Renrelia.Hostpanel.Plugins.TheSslStore.Domain;

/// <summary>
/// The order facts the panel's order record stores.
/// </summary>
/// <param name="OrderId">The provider's order reference.</param>
/// <param name="CustomOrderId">The panel's reference for the order.</param>
/// <param name="MajorStatus">The major part of the provider's lifecycle status.</param>
/// <param name="CommonName">The hostname the order validates.</param>
/// <param name="DnsNames">Additional names folded into the same validation, comma-joined.</param>
/// <param name="ApproverEmail">The address the control email goes to.</param>
/// <param name="AuthFileName">The file the provider expects published on the host.</param>
/// <param name="AuthFileContent">The exact content to publish.</param>
/// <param name="CnameHost">The host of the record to add.</param>
/// <param name="CnameTarget">The host the record must point at.</param>
public sealed record TheSslStoreOrder(
    string OrderId,
    string CustomOrderId,
    string MajorStatus,
    string CommonName,
    string DnsNames,
    string ApproverEmail,
    string AuthFileName,
    string AuthFileContent,
    string CnameHost,
    string CnameTarget)
{
    /// <summary>Prints only the order reference and its status.</summary>
    public override string ToString() => $"TheSslStoreOrder {{ OrderId = {OrderId}, MajorStatus = {MajorStatus} }}";
}
