/*
 * Organization block for a new order: a name plus a nested address, filled by
 * TheSslStoreWireMapper.ToOrganization from the same organization contact that feeds the admin and
 * technical contacts.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Infrastructure.Dtos;

internal sealed class TheSslStoreOrganizationAddressWire
{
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

    /// <summary>
    /// Filled from the organization's Phone, whereas the contacts get ContactPhone instead.
    /// </summary>
    [JsonPropertyName("Phone")]
    public string? Phone { get; init; }
}

internal sealed class TheSslStoreOrganizationInfoWire
{
    [JsonPropertyName("OrganizationName")]
    public string? OrganizationName { get; init; }

    [JsonPropertyName("OrganizationAddress")]
    public TheSslStoreOrganizationAddressWire? OrganizationAddress { get; init; }
}
