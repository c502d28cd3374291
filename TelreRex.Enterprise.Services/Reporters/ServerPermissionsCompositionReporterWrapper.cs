using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Services.Reporters;

/// <summary>
/// Композитный метод, включающий в себя все операции
/// </summary>
internal sealed class ServerPermissionsCompositionReporterWrapper<TServerId>
    : ServerPermissionsOperationReporterWrapper<TServerId>,
    IServerPermissionsCompositionReporter where TServerId : IServerId
{
    private IServersPermissionsCompositionReporter<TServerId> reporter;

    public ServerPermissionsCompositionReporterWrapper(TServerId serverId,
        IServersPermissionsCompositionReporter<TServerId> reporter)
        : base(serverId, reporter)
    {
        this.reporter = reporter;
    }

    /// <summary>
    /// Ошибка Guardant
    /// </summary>
    public void GuardantError(string error)
        => reporter
            .GuardantError(error);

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
    /// Пользователь не найден
    /// </summary>
    public void UserNotFound() => reporter
        .UserNotFound();
}
