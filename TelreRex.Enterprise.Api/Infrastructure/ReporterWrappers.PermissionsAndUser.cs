using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Api.Infrastructure;

internal partial class ServerPermissionsOperationReporterWrapper<TServerId>
{
    /// <summary>
    /// ServerNotFound goes to the callback, the rest of the permissions reporting to the reporter.
    /// </summary>
    public ServerPermissionsOperationReporterWrapper(IServerPermissionsOperationReporter reporter, Action<IServerOperationReporter> serverNotFound)
        : base(reporter, serverNotFound)
    {
        _permissionsReporter = reporter;
    }
}

/// <summary>
/// Reports about one user into a reporter that covers many users: UserNotFound names the user.
/// Disposing it does not dispose the shared reporter.
/// </summary>
internal sealed class UserOperationReporterWrapper(UserId userId, IUsersOperationReporter reporter) : IUserOperationReporter
{
    public void UserNotFound()
        => reporter.UserNotFound(userId);

    public void Dispose()
    {
    }

    public void OperationCanceled()
        => reporter.OperationCanceled();

    public void UnknownError(Exception ex)
        => reporter.UnknownError(ex);

    public void NotImplemented(string operationDescription = "")
        => reporter.NotImplemented(operationDescription);

    public void UnsupportedType(Type type)
        => reporter.UnsupportedType(type);

    public void UnsupportedEnumValue(object value)
        => reporter.UnsupportedEnumValue(value);

    public void ConnectionClosed(Exception ex)
        => reporter.ConnectionClosed(ex);

    public void InsufficientAccessRights(Exception ex)
        => reporter.InsufficientAccessRights(ex);

    public void DatabaseIntegrityViolated(string message)
        => reporter.DatabaseIntegrityViolated(message);

    public void GuardantError(string error)
        => reporter.GuardantError(error);
}
