// Stand-in for the Hostpanel panel's plugin SDK, which no registry serves: the enums the plugin names.
namespace Hostpanel.Sdk.Plugins.Enums;

/// <summary>Why the panel is told an operation was refused.</summary>
public enum PanelRefusalReason
{
    NotFound,
    AccessDenied,
    NameTaken,
    PackageUnavailable,
    ImageUnavailable,
    Validation,
    CapacityUnavailable,
    InvalidState,
    AccountSuspended,
    NotPossible,
    ServiceSuspended,
    ActionNotAllowed,
}

/// <summary>How an operation ended.</summary>
public enum PanelOperationOutcome
{
    Done,
    AlreadyDone,
    NotFound,
    Refused,
    NotSupported,
}

/// <summary>The standing of an account the plugin lists.</summary>
public enum PanelAccountStatus
{
    Active,
    Suspended,
}

/// <summary>How a connection test ended.</summary>
public enum PanelConnectionOutcome
{
    Connected,
    Forbidden,
    NotReachable,
}
