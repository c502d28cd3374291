using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UsersConfig;

/// <summary>
/// Failures while a user's roles are collected, parents included.
/// </summary>
public interface ISearchAllRolesForUserReporter : IUserOperationReporter, IRolesOperationReporter, IGuardantDecodeErrorReporter
{
}

/// <summary>
/// Failures while a role's rights on one server are read or written.
/// </summary>
public interface IServerPermissionsOperationReporter : IServerOperationReporter, IRolesOperationReporter
{
}

/// <summary>
/// Failures while a user's rights on one server are composed from the rights of the user's roles.
/// </summary>
public interface IServerPermissionsCompositionReporter : IServerPermissionsOperationReporter, ISearchAllRolesForUserReporter
{
}

/// <summary>
/// Same as IServerPermissionsOperationReporter, for calls that cover many servers.
/// </summary>
public interface IServersPermissionsOperationReporter<in TServerId> : IServersOperationReporter<TServerId>, IRolesOperationReporter
    where TServerId : IServerId
{
}

/// <summary>
/// Same as IServerPermissionsCompositionReporter, for calls that cover many servers.
/// </summary>
public interface IServersPermissionsCompositionReporter<in TServerId> : IServersPermissionsOperationReporter<TServerId>, ISearchAllRolesForUserReporter
    where TServerId : IServerId
{
}
