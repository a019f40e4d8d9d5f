// Stand-in for the hosting panel's SDK (Hostpanel.Sdk.Plugins.Results): only what the plugin calls.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Results;

/// <summary>The outcome of an operation, with its value or the reason it was refused.</summary>
public sealed record ValueResult<T, TReason>(PanelOperationOutcome Outcome, T? Value, TReason? Reason)
    where T : class
    where TReason : struct
{
    public static ValueResult<T, TReason> Done(T value) => new(PanelOperationOutcome.Done, value, null);

    public static ValueResult<T, TReason> AlreadyDone(T value) => new(PanelOperationOutcome.AlreadyDone, value, null);

    public static ValueResult<T, TReason> NotFound() => new(PanelOperationOutcome.NotFound, null, null);

    public static ValueResult<T, TReason> Refused(TReason reason) => new(PanelOperationOutcome.Refused, null, reason);
}

public sealed record PanelConnectionTestResult(PanelConnectionOutcome Outcome)
{
    public static PanelConnectionTestResult Connected() => new(PanelConnectionOutcome.Connected);

    public static PanelConnectionTestResult Failed(PanelConnectionOutcome outcome) => new(outcome);
}
