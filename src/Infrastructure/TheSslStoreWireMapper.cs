/*
 * Converts between wire DTOs and domain and SDK types without keeping any state. Answers become
 * domain products, orders and refunds, with missing strings and lists defaulted where noted. Panel
 * order and reissue contexts become request bodies that carry the caller's credential block, and
 * the chosen validation method sets either an approver email or one of two indicator flags. An
 * optional organization contact yields an organization block and a single contact used for both
 * the admin and technical roles.
 */
using System;
using System.Linq;
using Hostpanel.Sdk.Plugins.Certificates;
using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.TheSslStore.Domain;
using Renrelia.Hostpanel.Plugins.TheSslStore.Infrastructure.Dtos;
using DomainPrice = Renrelia.Hostpanel.Plugins.TheSslStore.Domain.TheSslStorePrice;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Infrastructure;

internal static class TheSslStoreWireMapper
{
    /// <summary>
    /// Every new order is sent for one server.
    /// </summary>
    private const int ServerCount = 1;
    /// <summary>
    /// Splits a combined contact name into first and last name at its first space.
    /// </summary>
    private const char NameSeparator = ' ';

    public static TheSslStoreProduct ToProduct(TheSslStoreProductWire wire, int productType)
    {
        // A missing price list becomes an empty list; each price maps one to one and keeps its
        // order.
        var prices = (wire.PricingInfo ?? [])
            .Select(price => new DomainPrice(price.NumberOfMonths, price.Price))
            .ToList();
        // Null code or name become empty strings, and the product type comes from the caller
        // rather than from wire.ProductType.
        return new TheSslStoreProduct(
            wire.ProductCode ?? string.Empty,
            wire.ProductName ?? string.Empty,
            productType,
            wire.IsWildcard,
            wire.IsSanEnabled,
            prices);
    }

    /// <summary>
    /// Only MajorStatus survives; a null OrderStatus gives a null status.
    /// </summary>
    public static TheSslStoreOrder ToOrder(TheSslStoreOrderWire wire) => new(
        wire.TheSslStoreOrderId,
        wire.CustomOrderId,
        wire.OrderStatus?.MajorStatus,
        wire.CommonName,
        wire.DnsNames,
        wire.ApproverEmail,
        wire.AuthFileName,
        wire.AuthFileContent,
        wire.CnameAuthName,
        wire.CnameAuthValue);

    public static TheSslStoreRefund ToRefund(TheSslStoreOrderWire wire)
    {
        // " R7 " becomes "R7", while "  " trims to "" and becomes null, so blank ids count as no
        // request.
        var requestId = wire.RefundRequestId?.Trim();
        return new TheSslStoreRefund(string.IsNullOrEmpty(requestId) ? null : requestId, wire.IsRefundApproved);
    }

    public static TheSslStoreNewOrderWire ToNewOrder(
        TheSslStoreAuthRequestWire auth,
        CertificateOrderContext order,
        string? renewalOf)
    {
        // Without an organization, the body has no organization info and no admin or technical
        // contact.
        var organization = order.Organization;
        var contact = organization == null ? null : ToContact(organization);
        return new TheSslStoreNewOrderWire
        {
            AuthRequest = auth,
            ProductCode = order.ProductId,
            CustomOrderId = order.ServiceReference,
            ValidityPeriod = order.TermMonths,
            ServerCount = ServerCount,
            Csr = order.CsrPem,
            DomainName = order.CommonName,
            WebServerType = "Other",
            DnsNames = order.Sans.Count == 0 ? null : string.Join(',', order.Sans),
            IsRenewalOrder = renewalOf != null,
            RelatedOrderId = renewalOf,
            ApproverEmail = order.Dcv.Method == CertificateDcvMethod.Email
                ? order.Dcv.ApproverEmailFor(order.CommonName)
                : null,
            FileAuthDvIndicator = order.Dcv.Method == CertificateDcvMethod.File,
            CnameAuthDvIndicator = order.Dcv.Method == CertificateDcvMethod.Dns,
            OrganisationInfo = organization == null ? null : ToOrganization(organization),
            AdminContact = contact,
            TechnicalContact = contact,
        };
    }

    /// <summary>
    /// Builds a reissue body that leaves the SAN change lists, special instructions and renewal
    /// flag at their defaults, copies the SANs into a new list and takes the wildcard flag from the
    /// caller.
    /// </summary>
    public static TheSslStoreReissueWire ToReissue(
        TheSslStoreAuthRequestWire auth,
        string orderId,
        CertificateReissueContext reissue,
        bool isWildcard) => new()
        {
            AuthRequest = auth,
            TheSslStoreOrderId = orderId,
            Csr = reissue.CsrPem,
            WebServerType = "Other",
            DnsNames = reissue.Sans.ToList(),
            IsWildcard = isWildcard,
            ReissueEmail = reissue.Dcv.Method == CertificateDcvMethod.Email
                ? reissue.Dcv.ApproverEmailFor(reissue.CommonName)
                : null,
            FileAuthDvIndicator = reissue.Dcv.Method == CertificateDcvMethod.File,
            CnameAuthDvIndicator = reissue.Dcv.Method == CertificateDcvMethod.Dns,
        };

    /// <summary>
    /// Copies the organization fields one to one, with the organization's Phone placed in the
    /// address block.
    /// </summary>
    private static TheSslStoreOrganizationInfoWire ToOrganization(CertificateOrganizationContact organization) => new()
    {
        OrganizationName = organization.OrganizationName,
        OrganizationAddress = new TheSslStoreOrganizationAddressWire
        {
            AddressLine1 = organization.AddressLine,
            City = organization.City,
            Region = organization.Region,
            PostalCode = organization.PostalCode,
            Country = organization.CountryCode,
            Phone = organization.Phone,
        },
    };

    /// <summary>
    /// Names come from ContactNames; phone and email come from the contact fields, and the address
    /// is the organization's.
    /// </summary>
    private static TheSslStoreContactWire ToContact(CertificateOrganizationContact organization)
    {
        (var firstName, var lastName) = ContactNames(organization);
        return new TheSslStoreContactWire
        {
            FirstName = firstName,
            LastName = lastName,
            Phone = organization.ContactPhone,
            Email = organization.ContactEmail,
            OrganizationName = organization.OrganizationName,
            AddressLine1 = organization.AddressLine,
            City = organization.City,
            Region = organization.Region,
            PostalCode = organization.PostalCode,
            Country = organization.CountryCode,
        };
    }

    /// <summary>
    /// Uses the trimmed given and family names when both are non-blank, and otherwise splits the
    /// trimmed ContactName.
    /// </summary>
    private static (string FirstName, string LastName) ContactNames(CertificateOrganizationContact organization)
    {
        if (!string.IsNullOrWhiteSpace(organization.GivenName)
            && !string.IsNullOrWhiteSpace(organization.FamilyName))
        {
            return (organization.GivenName.Trim(), organization.FamilyName.Trim());
        }

        var name = organization.ContactName.Trim();
        var separator = name.IndexOf(NameSeparator);
        // "Given  Family" (two spaces) yields "Given" and "Family" after the trim; a name with no
        // space, e.g. "Given", is used for both parts, and an empty name gives two empty strings.
        return separator <= 0
            ? (name, name)
            : (name[..separator], name[(separator + 1)..].Trim());
    }
}
