using Hostpanel.Sdk.Plugins.Enums;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Domain;

/// <summary>
/// The product-type codes the provider is queried for, and the validation
/// level each of them sells at.
/// </summary>
public static class TheSslStoreProductTypes
{
    /// <summary>
    /// These are provider codes. Queried and LevelOf cover exactly these three, and LevelOf throws
    /// for any other, so a new type has to be added to both.
    /// </summary>
    public const int DomainValidated = 1;

    public const int ExtendedValidation = 2;

    public const int OrganizationValidated = 3;

    /// <summary>Every product type the provider is queried for, by validation level.</summary>
    public static IReadOnlyList<int> Queried { get; } = [DomainValidated, OrganizationValidated, ExtendedValidation];

    /// <summary>The SDK validation level a provider product type sells at.</summary>
    public static CertificateValidationLevel LevelOf(int productType) => productType switch
    {
        DomainValidated => CertificateValidationLevel.DomainValidated,
        OrganizationValidated => CertificateValidationLevel.OrganizationValidated,
        ExtendedValidation => CertificateValidationLevel.ExtendedValidation,
        _ => throw new ArgumentOutOfRangeException(
            nameof(productType),
            productType,
            "Not a queried product type."),
    };
}
