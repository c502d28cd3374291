using TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Domain.UserActions;

/// <summary>
/// Интерфейс определяет методы записи действий пользователей.
/// </summary>
public interface IUserActionsWriter
{
    /// <summary>
    /// Сохраняет действие попытки входа в систему.
    /// </summary>
    /// <param name="action">Действие.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе сохранения действия.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    Task WriteAsync(UserFailedToLoginAction action, ICommonReporter reporter, CancellationToken cancellationToken);
        
    /// <summary>
    /// Сохраняет действие входа в систему.
    /// </summary>
    /// <param name="action">Действие.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе сохранения действия.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    Task WriteAsync(UserLoggedInAction action, ICommonReporter reporter, CancellationToken cancellationToken);
        
    /// <summary>
    /// Сохраняет действие выхода из системы.
    /// </summary>
    /// <param name="action">Действие.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе сохранения действия.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    Task WriteAsync(UserLoggedOutAction action, ICommonReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// Сохраняет действие пользователя, начавшего просмотр каналов в режиме реального времени.
    /// </summary>
    /// <param name="action">Действие.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе сохранения действия.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    Task WriteAsync(UserWatchedChannelsInRealtimeAction action, ICommonReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// Сохраняет действие пользователя, начавшего просмотр каналов в архиве.
    /// </summary>
    /// <param name="action">Действие.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе сохранения действия.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    Task WriteAsync(UserWatchedChannelsInArchiveAction action, ICommonReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// Сохраняет действие пользователя, выполнившего экспорт каналов.
    /// </summary>
    /// <param name="action">Действие.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе сохранения действия.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    Task WriteAsync(UserExportedChannelsAction action, ICommonReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// Сохраняет действие пользователя, запросившего журнал сервера.
    /// </summary>
    /// <param name="action">Действие.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе сохранения действия.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    Task WriteAsync(UserGotServersLogAction action, ICommonReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// Сохраняет действие пользователя, запросившего снимок камер.
    /// </summary>
    /// <param name="action">Действие.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе сохранения действия.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    Task WriteAsync(UserTookSnapshotAction action, ICommonReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// Сохраняет действие поворота PTZ камеры.
    /// </summary>
    /// <param name="action">Действие.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе сохранения действия.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    Task WriteAsync(UserRotatedCameraAction action, ICommonReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// Сохраняет действие ручного срабатывания реакции.
    /// </summary>
    /// <param name="action">Действие.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе сохранения действия.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    Task WriteAsync(UserRanEventAction action, ICommonReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// Сохраняет действие переключения контакта тревожного выхода.
    /// </summary>
    /// <param name="action">Действие.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе сохранения действия.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    Task WriteAsync(UserSwitchedOutPinAction action, ICommonReporter reporter, CancellationToken cancellationToken);
}
