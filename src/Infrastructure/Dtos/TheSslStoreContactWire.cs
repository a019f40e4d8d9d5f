/*
 * Contact person for a new order, sent as AdminContact and TechnicalContact;
 * TheSslStoreWireMapper.ToContact fills it from one organization contact, so both roles get
 * identical values.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Infrastructure.Dtos;

internal sealed class TheSslStoreContactWire
{
    [JsonPropertyName("FirstName")]
    public string? FirstName { get; init; }

    [JsonPropertyName("LastName")]
    public string? LastName { get; init; }

    [JsonPropertyName("Phone")]
    public string? Phone { get; init; }

    [JsonPropertyName("Email")]
    public string? Email { get; init; }

    [JsonPropertyName("OrganizationName")]
    public string? OrganizationName { get; init; }

    /// <summary>
    /// Only one address line is carried, filled from the organization's single AddressLine.
    /// </summary>
    [JsonPropertyName("AddressLine1")]
    public string? AddressLine1 { get; init; }

    [JsonPropertyName("City")]
    public string? City { get; init; }

    [JsonPropertyName("Region")]
    public string? Region { get; init; }

    [JsonPropertyName("PostalCode")]
    public string? PostalCode { get; init; }

    [JsonPropertyName("Country")]
    public string? Country { get; init; }
}
