// Stand-in for the hosting panel's SDK (Hostpanel.Sdk.Plugins.Provisioning): only what the plugin calls.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Provisioning;

/// <summary>A panel server row: Username and ApiToken are the credentials the plugin reads.</summary>
public sealed record PanelServerConnection(string ServerId, string? Username, string? ApiToken);

/// <summary>A panel service, with the reference the plugin keeps for it.</summary>
public sealed record PanelService(string ServiceId, string? ProvisioningRef);

public sealed record PanelAccountContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelTestConnectionContext(PanelServerConnection Server);

/// <summary>The panel's HTTP transport: it hands out the clients a plugin sends on.</summary>
public interface IPanelTransport
{
    HttpClient CreateClient();
}

/// <summary>The outcome of an action that answers no value.</summary>
public sealed record PanelActionResult(PanelOperationOutcome Outcome, PanelRefusalReason? Reason = null)
{
    public static PanelActionResult Done() => new(PanelOperationOutcome.Done);

    public static PanelActionResult AlreadyDone() => new(PanelOperationOutcome.AlreadyDone);

    public static PanelActionResult Pending() => new(PanelOperationOutcome.Pending);

    public static PanelActionResult NotFound() => new(PanelOperationOutcome.NotFound);

    public static PanelActionResult Refused(PanelRefusalReason reason) => new(PanelOperationOutcome.Refused, reason);
}
