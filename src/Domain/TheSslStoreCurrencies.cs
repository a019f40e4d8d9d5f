using System.Text.RegularExpressions;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Domain;

/// <summary>
/// The currency the catalogue's prices are kept in.
/// </summary>
public static partial class TheSslStoreCurrencies
{
    /// <summary>The currency used when the setting is empty.</summary>
    public const string Default = "USD";

    /// <summary>
    /// The currency to price the catalogue in, or <c>null</c> where the setting is not a currency code.
    /// </summary>
    public static string? Parse(string? setting)
    {
        var code = setting?.Trim();

        // A null, empty or all-white-space setting falls back to USD. Anything else must match
        // exactly, so "usd" gives null rather than being upper-cased.
        if (string.IsNullOrEmpty(code))
        {
            return Default;
        }

        return !CodePattern().IsMatch(code) ? null : code;
    }

    /// <summary>An ISO 4217 code is exactly three upper-case Latin letters.</summary>
    [GeneratedRegex("^[A-Z]{3}$", RegexOptions.CultureInvariant)]
    private static partial Regex CodePattern();
}
