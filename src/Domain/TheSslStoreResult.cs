namespace Renrelia.Hostpanel.Plugins.TheSslStore.Domain;

/// <summary>
/// The answer of a client operation: a result, or a refusal that names nothing.
/// </summary>
/// <remarks>
/// Refusal is not a failure kind: it is success of a question the service
/// chose not to answer, and carries no value.
/// </remarks>
public sealed class TheSslStoreResult<T> where T : class
{
    private TheSslStoreResult(T? value) => Value = value;

    public T? Value { get; }

    public bool IsRefused => Value is null;

    public static TheSslStoreResult<T> Accept(T value)
    {
        // A refusal is recognised only by a null Value, so Accept rejects null to keep an accepted
        // result from reading as refused.
        ArgumentNullException.ThrowIfNull(value);
        return new TheSslStoreResult<T>(value);
    }

    public static TheSslStoreResult<T> Refuse() => new(null);
}
