/*
 * Reporter decorators that forward almost every call to a wrapped reporter. They are layered by
 * inheritance, so each level adds the members of a richer reporter interface. The
 * server-not-found, user-not-found and invalid-password outcomes are not forwarded directly. They
 * are passed to caller-supplied callbacks along with the wrapped reporter, so a caller can change
 * how just those cases are reported while the rest behave as the inner reporter does.
 */
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Api.Infrastructure;

/// <summary>
/// Forwards the common repository reporter members unchanged, including Dispose, so disposing the
/// wrapper disposes the wrapped reporter too.
/// </summary>
internal class RepositoryReporterWrapper : IRepositoryReporter
{
    public RepositoryReporterWrapper(IRepositoryReporter reporter)
    {
        _reporter = reporter;
    }

    public void Dispose()
        => _reporter.Dispose();

    public void OperationCanceled()
        => _reporter.OperationCanceled();

    public void UnknownError(Exception ex)
        => _reporter.UnknownError(ex);

    public void NotImplemented(string operationDescription = "")
        => _reporter.NotImplemented(operationDescription);

    public void UnsupportedType(Type type)
        => _reporter.UnsupportedType(type);

    public void UnsupportedEnumValue(object value)
        => _reporter.UnsupportedEnumValue(value);

    public void ConnectionClosed(Exception ex)
        => _reporter.ConnectionClosed(ex);

    public void InsufficientAccessRights(Exception ex)
        => _reporter.InsufficientAccessRights(ex);

    public void DatabaseIntegrityViolated(string message)
        => _reporter.DatabaseIntegrityViolated(message);

    private IRepositoryReporter _reporter;
}

internal class ServerOperationReporterWrapper : RepositoryReporterWrapper, IServerOperationReporter
{
    /// <summary>
    /// The same reporter object is held twice: once by the base as its repository reporter and once
    /// here as the server reporter handed to the callback.
    /// </summary>
    public ServerOperationReporterWrapper(IServerOperationReporter reporter, Action<IServerOperationReporter> serverNotFound)
        : base(reporter)
    {
        _serverReporter = reporter;
        _serverNotFound = serverNotFound;
    }

    /// <summary>
    /// Does not call the wrapped reporter's ServerNotFound itself. The callback alone decides what
    /// gets reported, and it receives the wrapped reporter to report through.
    /// </summary>
    public void ServerNotFound()
        => _serverNotFound(_serverReporter);

    private IServerOperationReporter _serverReporter;
    private Action<IServerOperationReporter> _serverNotFound;
}

internal partial class ServerPermissionsOperationReporterWrapper<TServerId>
    : ServerOperationReporterWrapper, IServerPermissionsOperationReporter
    where TServerId : IServerId
{
    public void RoleNotFound(RoleId roleId)
        => _permissionsReporter.RoleNotFound(roleId);

    private IServerPermissionsOperationReporter _permissionsReporter;
}

internal class ServerPermissionsCompositionReporterWrapper<TServerId>
    : ServerPermissionsOperationReporterWrapper<TServerId>, IServerPermissionsCompositionReporter, ISearchAllRolesForUserReporter
    where TServerId : IServerId
{
    public ServerPermissionsCompositionReporterWrapper(IServerPermissionsOperationReporter reporter,
                                                       ISearchAllRolesForUserReporter searchReporter,
                                                       Action<IServerOperationReporter> serverNotFound)
        : base(reporter, serverNotFound)
    {
        // Search-specific members go to this second reporter, while server and permission members
        // go to the first, so one wrapper serves both interfaces.
        _searchReporter = searchReporter;
    }

    public void GuardantError(string error)
        => _searchReporter.GuardantError(error);

    public void DemoModeDataDetected()
        => _searchReporter.DemoModeDataDetected();

    public void KeyModeDataDetected()
        => _searchReporter.KeyModeDataDetected();

    public void UnknownEncodeMethod(int methodCode)
        => _searchReporter.UnknownEncodeMethod(methodCode);

    public void UserNotFound()
        => _searchReporter.UserNotFound();

    private ISearchAllRolesForUserReporter _searchReporter;
}

internal class UserLoginReporterWrapper : RepositoryReporterWrapper, IUserLoginReporter
{
    /// <summary>
    /// UserNotFound and InvalidPassword are routed through their callbacks, which receive the
    /// wrapped login reporter. The remaining login members forward directly.
    /// </summary>
    public UserLoginReporterWrapper(IUserLoginReporter reporter,
                                    Action<IUserLoginReporter> userNotFound,
                                    Action<IUserLoginReporter> invalidPassword)
        : base(reporter)
    {
        _loginReporter = reporter;
        _userNotFound = userNotFound;
        _invalidPassword = invalidPassword;
    }

    public void UserNotFound()
        => _userNotFound(_loginReporter);

    public void InvalidPassword()
        => _invalidPassword(_loginReporter);

    public void GuardantError(string error)
        => _loginReporter.GuardantError(error);

    public void DemoModeDataDetected()
        => _loginReporter.DemoModeDataDetected();

    public void KeyModeDataDetected()
        => _loginReporter.KeyModeDataDetected();

    public void UnknownEncodeMethod(int methodCode)
        => _loginReporter.UnknownEncodeMethod(methodCode);

    private IUserLoginReporter _loginReporter;
    private Action<IUserLoginReporter> _userNotFound;
    private Action<IUserLoginReporter> _invalidPassword;
}
