using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UserActions;

/// <summary>
/// Интерфейс определяет методы репозитория действий пользователей.
/// </summary>
public interface IUserActionsRepository : IUserActionsWriter
{
    /// <summary>
    /// Возвращает все действия, удовлетворяющие фильтру.
    /// </summary>
    /// <param name="tryBuildFilter">Попытка построения фильтра.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе получения действий.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Список действий.</returns>
    Task<IReadOnlyList<UserAction>> GetAllAsync(Action<IUserActionsFilterBuilder> tryBuildFilter,
                                                IQueryBuilderReporter reporter,
                                                CancellationToken cancellationToken);

    /// <summary>
    /// Обновляет параметры репозитория.
    /// </summary>
    /// <param name="archiveDepth">Глубина архива.</param>
    void UpdateSettings(TimeSpan archiveDepth);

    /// <summary>
    /// Удаляет устаревшие действия, старше определенного возраста.
    /// </summary>
    /// <param name="now">Текущее время.</param>
    /// <param name="reporter">Сообщатель.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    Task RemoveOutdated(DateTime now, IRepositoryReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// Удаляет действия относящиеся к серверу.
    /// </summary>
    /// <param name="serverId">Серверный идентификатор.</param>
    /// <param name="reporter">Сообщатель.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    Task RemoveByServer(IServerId serverId, IRepositoryReporter reporter, CancellationToken cancellationToken);
}
