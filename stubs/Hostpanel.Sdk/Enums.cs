// Stand-in for the hosting panel's SDK (Hostpanel.Sdk.Plugins.Enums): only the members the plugin names.
namespace Hostpanel.Sdk.Plugins.Enums;

public enum PanelOperationOutcome { Done, AlreadyDone, Pending, NotFound, Refused }

public enum PanelRefusalReason
{
    ParameterInvalid,
    InvalidInput,
    MissingCustomerData,
    PanelRejected,
    PanelUnavailable,
    GatewayUnreachable,
    CertificateNotIssued,
    AlreadyInProgress,
    NotRequestable,
}

public enum PanelConnectionOutcome { Connected, InvalidCredentials, Rejected, Failed }

public enum CertificateStatus { Pending, Processing, Issued, Cancelled, Refunded, Replaced, Rejected, Revoked, Expired }

public enum CertificateDcvMethod { Email, File, Dns, Cname }

public enum CertificateValidationLevel { DomainValidated, OrganizationValidated, ExtendedValidation }

public enum CertificateCoverage { Single, Wildcard, San }

public enum CertificateValidationStepStatus { Pending, Passed, Failed }

public enum PluginHttpFault { TimedOut, TransportFailed, ResponseTooLarge, RedirectedAway }
