using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Services.Reporters;

/// <summary>
/// Reports the operations on one server into a reporter shared by several servers: a missing
/// server is reported with its id, everything else is forwarded as is.
/// </summary>
internal class ServerPermissionsOperationReporterWrapper<TServerId> : IServerPermissionsOperationReporter
    where TServerId : IServerId
{
    private readonly TServerId _serverId;
    private readonly IServersPermissionsOperationReporter<TServerId> _reporter;

    public ServerPermissionsOperationReporterWrapper(TServerId serverId,
        IServersPermissionsOperationReporter<TServerId> reporter)
    {
        _serverId = serverId;
        _reporter = reporter;
    }

    /// <summary>
    /// The shared reporter belongs to the caller, so disposing one server's wrapper leaves it open.
    /// </summary>
    public void Dispose()
    {
    }

    public void ServerNotFound() => _reporter.ServerNotFound(_serverId);

    public void RoleNotFound(RoleId roleId) => _reporter.RoleNotFound(roleId);

    public void OperationCanceled() => _reporter.OperationCanceled();

    public void UnknownError(Exception ex) => _reporter.UnknownError(ex);

    public void NotImplemented(string operationDescription = "") => _reporter.NotImplemented(operationDescription);

    public void UnsupportedType(Type type) => _reporter.UnsupportedType(type);

    public void UnsupportedEnumValue(object value) => _reporter.UnsupportedEnumValue(value);

    public void ConnectionClosed(Exception ex) => _reporter.ConnectionClosed(ex);

    public void InsufficientAccessRights(Exception ex) => _reporter.InsufficientAccessRights(ex);

    public void DatabaseIntegrityViolated(string message) => _reporter.DatabaseIntegrityViolated(message);
}
