namespace TelreRex.Enterprise.Domain.Shared;

/// <summary>
/// Id of a user together with the login name.
/// </summary>
public record UserIdentity(UserId Id, UserName UserName);

/// <summary>
/// Id of a role together with its name.
/// </summary>
public record RoleIdentity(RoleId Id, string Name);

/// <summary>
/// Id of a server together with the title it last reported.
/// </summary>
public record ServerIdentity<TServerId>(TServerId ServerId, string LastKnownTitle) where TServerId : IServerId;

/// <summary>
/// A user that passed authentication, with the role the token is issued for.
/// </summary>
public record AuthenticatedUser<TRole>(UserIdentity Identity, TRole Role);
