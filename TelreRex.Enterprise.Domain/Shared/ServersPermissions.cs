namespace TelreRex.Enterprise.Domain.Shared;

/// <summary>
/// Rights on an analytics server, sent to it as the role of the user's token.
/// </summary>
[Flags]
public enum AnalyticsServerPermissions
{
    None = 0,

    Empty = None,

    /// <summary>
    /// Watch the analytics server's events and results.
    /// </summary>
    View = 1,

    /// <summary>
    /// Change the analytics server's settings.
    /// </summary>
    Setup = 2,
}

/// <summary>
/// Role of a user on a recorder (NVR) server, from no access up to full control; a greater value
/// allows more.
/// </summary>
public enum NvrServerRole
{
    None = 0,

    RoleNotDefined,

    Forbidden,

    Viewer,

    Operator,

    Administrator,
}

/// <summary>
/// Rights on a recorder server.
/// </summary>
public record NvrServerPermissions(NvrServerRole Role, bool CanCreateOrders);

public static class ServersPermissionsExtensions
{
    /// <summary>
    /// Rights held through either of two roles.
    /// </summary>
    public static AnalyticsServerPermissions Compose(this AnalyticsServerPermissions permissions, AnalyticsServerPermissions other) =>
        permissions | other;

    /// <summary>
    /// Of two roles on a recorder, the one that allows more.
    /// </summary>
    public static NvrServerRole Compose(this NvrServerRole role, NvrServerRole other) =>
        role >= other ? role : other;
}
