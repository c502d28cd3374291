/*
 * Wraps another server-configuration reporter and forwards each report to it unchanged, except the
 * server-not-found case, which goes to a caller-supplied action given the wrapped reporter.
 */
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using System;

namespace TelreRex.Enterprise.Services.Reporters;

public class ServerConfigurationCustomReporter : IServerConfigurationReporter
{
    /// <summary>
    /// Receives every forwarded call; disposing this wrapper disposes it too, so the wrapper owns
    /// its lifetime.
    /// </summary>
    private readonly IServerConfigurationReporter reporter;

    /// <summary>
    /// Replacement behaviour for ServerNotFound, given the inner reporter so it can report through
    /// it or do something else.
    /// </summary>
    private readonly Action<IServerConfigurationReporter> serverNotFound;

    /// <summary>
    /// Neither argument is checked for null here; a null one only fails when a member using it is
    /// called.
    /// </summary>
    public ServerConfigurationCustomReporter(
        IServerConfigurationReporter reporter
        , Action<IServerConfigurationReporter> serverNotFound)
    {
        this.reporter = reporter;

        this.serverNotFound = serverNotFound;
    }

    public void Dispose()
    {
        reporter.Dispose();
    }

    /// <summary>
    /// Never calls the inner ServerNotFound directly; the inner reporter hears of a missing server
    /// only if the action reports it.
    /// </summary>
    public void ServerNotFound()
        => serverNotFound(reporter);

    ///<inheritdoc />
    public void OperationCanceled() => reporter.OperationCanceled();

    ///<inheritdoc />
    public void UnknownError(Exception ex) => reporter.UnknownError(ex);

    ///<inheritdoc />
    public void NotImplemented(string operationDescription = "")
        => reporter.NotImplemented(operationDescription);

    ///<inheritdoc />
    public void UnsupportedType(Type type) => reporter.UnsupportedType(type);

    ///<inheritdoc />
    public void UnsupportedEnumValue(object value) => reporter.UnsupportedEnumValue(value);

    ///<inheritdoc />
    public void DatabaseIntegrityViolated(string message)
        => reporter.DatabaseIntegrityViolated(message);

    ///<inheritdoc />
    public void ConnectionClosed(Exception ex) => reporter.ConnectionClosed(ex);

    ///<inheritdoc />
    public void InsufficientAccessRights(Exception ex)
        => reporter.InsufficientAccessRights(ex);

    /// <summary>
    /// Обнаружены данные демонстративного режима
    /// </summary>
    public void DemoModeDataDetected()
        => reporter
            .DemoModeDataDetected();

    /// <summary>
    /// Обнаружены данные ключевого режима
    /// </summary>
    public void KeyModeDataDetected()
        => reporter
            .KeyModeDataDetected();

    /// <summary>
    /// Неизвестный метод кодирования
    /// </summary>
    public void UnknownEncodeMethod(int methodCode) => reporter
        .UnknownEncodeMethod(methodCode);

    /// <summary>
    /// Ошибка Guardant
    /// </summary>
    public void GuardantError(string error)
        => reporter
            .GuardantError(error);
}
