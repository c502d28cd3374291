using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Domain.UserActions;

/// <summary>
/// Интерфейс определяет методы построителя фильтра действий пользователей.
/// </summary>
public interface IUserActionsFilterBuilder
{
    /// <summary>
    /// Прерывает выполнение операции и сообщает об ошибке.
    /// </summary>
    /// <param name="reportError">Функция отчета об ошибке.</param>
    void Abort(Action<IQueryBuilderReporter> reportError);

    /// <summary>
    /// Добавляет фильтр по идентификатору сервера.
    /// </summary>
    /// <param name="serverId">Идентификатор сервера.</param>
    /// <returns>Ссылка на построитель фильтра действий пользователей.</returns>
    IUserActionsFilterBuilder FilterByServer(VideoServerId serverId);

    /// <summary>
    /// Добавляет фильтр по имени пользователя.
    /// </summary>
    /// <param name="userName">Имя пользователя.</param>
    /// <returns>Ссылка на построитель фильтра действий пользователей.</returns>
    IUserActionsFilterBuilder FilterByUser(string userName);

    /// <summary>
    /// Добавляет фильтр по идентификатору пользователя.
    /// </summary>
    /// <param name="userId">Идентификатор пользователя.</param>
    /// <returns>Ссылка на построитель фильтра действий пользователей.</returns>
    IUserActionsFilterBuilder FilterByUser(UserId userId);

    /// <summary>
    /// Добавляет фильтр по адресу пользователя.
    /// </summary>
    /// <param name="userAddress">Адрес пользователя.</param>
    /// <returns>Ссылка на построитель фильтра действий пользователей.</returns>
    IUserActionsFilterBuilder FilterByAddress(string userAddress);

    /// <summary>
    /// Добавляет начало временного диапазона.
    /// </summary>
    /// <param name="start">Время начала временного диапазона.</param>
    /// <returns>Ссылка на построитель фильтра действий пользователей.</returns>
    IUserActionsFilterBuilder FilterByStart(DateTime start);

    /// <summary>
    /// Добавляет конец временного диапазона.
    /// </summary>
    /// <param name="end">Время конца временного диапазона.</param>
    /// <returns>Ссылка на построитель фильтра действий пользователей.</returns>
    IUserActionsFilterBuilder FilterByEnd(DateTime end);

    /// <summary>
    /// Добавляет фильтр безуспешных попыток входа в систему.
    /// </summary>
    /// <returns>Ссылка на построитель фильтра действий пользователей.</returns>
    IUserActionsFilterBuilder IncludeLoginFails();

    /// <summary>
    /// Добавляет фильтр успешных входов в систему.
    /// </summary>
    /// <returns>Ссылка на построитель фильтра действий пользователей.</returns>
    IUserActionsFilterBuilder IncludeLogins();

    /// <summary>
    /// Добавляет фильтр выхода из системы.
    /// </summary>
    /// <returns>Ссылка на построитель фильтра действий пользователей.</returns>
    IUserActionsFilterBuilder IncludeLogouts();
    
    /// <summary>
    /// Добавляет фильтр трансляции видео с камер.
    /// </summary>
    /// <param name="serverId">Идентификатор сервера.</param>
    /// <param name="channels">Список номеров камер сервера.</param>
    /// <returns>Ссылка на построитель фильтра действий пользователей.</returns>
    IUserActionsFilterBuilder IncludeRealtimeWatching(VideoServerId serverId, IReadOnlyList<uint> channels);

    /// <summary>
    /// Добавляет фильтр просмотра архива видео с камер.
    /// </summary>
    /// <param name="serverId">Идентификатор сервера.</param>
    /// <param name="channels">Список номеров камер сервера.</param>
    /// <param name="range">Временной диапазон.</param>
    /// <returns>Ссылка на построитель фильтра действий пользователей.</returns>
    IUserActionsFilterBuilder IncludeArchiveWatching(VideoServerId serverId, IReadOnlyList<uint> channels, TimeRange range);

    /// <summary>
    /// Добавляет фильтр переключения состояний контактов тревожных входов.
    /// </summary>
    /// <param name="serverId">Идентификатор сервера.</param>
    /// <param name="channelId">Номер камеры сервера.</param>
    /// <param name="pinId">Номер контакта тревожноо входа.</param>
    /// <param name="state">Включен ли контакт.</param>
    /// <returns>Ссылка на построитель фильтра действий пользователей.</returns>
    IUserActionsFilterBuilder IncludePinsSwitching(VideoServerId serverId, uint channelId, uint pinId, bool? state);

    /// <summary>
    /// Добавляет фильтр экспорта фрагментов видео с камеры в файлы.
    /// </summary>
    /// <param name="serverId">Идентификатор сервера.</param>
    /// <param name="channels">Список номеров камер сервера.</param>
    /// <param name="range">Временной диапазон.</param>
    /// <returns>Ссылка на построитель фильтра действий пользователей.</returns>
    IUserActionsFilterBuilder IncludeExports(VideoServerId serverId, IReadOnlyList<uint> channels, TimeRange range);

    /// <summary>
    /// Добавляет фильтр действий PTZ камер.
    /// </summary>
    /// <param name="serverId">Идентификатор сервера.</param>
    /// <param name="channels">Список камер.</param>
    /// <returns>Ссылка на построитель фильтра действий пользователей.</returns>
    IUserActionsFilterBuilder IncludePtz(VideoServerId serverId, IReadOnlyList<uint> channels);

    /// <summary>
    /// Добавляет фильтр ручного вызова сервером события.
    /// </summary>
    /// <param name="serverId">Идентификатор сервера.</param>
    /// <param name="eventId">Идентификатор события.</param>
    /// <returns>Ссылка на построитель фильтра действий пользователей.</returns>
    IUserActionsFilterBuilder IncludeEventsRaising(VideoServerId serverId, int eventId);

    /// <summary>
    /// Добавляет фильтр получения журналов сервера DVC.
    /// </summary>
    /// <param name="serverId">Идентификатор сервера.</param>
    /// <param name="range">Временной диапазон.</param>
    /// <returns>Ссылка на построитель фильтра действий пользователей.</returns>
    IUserActionsFilterBuilder IncludeLogsRequests(VideoServerId serverId, TimeRange range);

    /// <summary>
    /// Добавляет фильтр снимка с камер.
    /// </summary>
    /// <param name="serverId">Идентификатор сервера.</param>
    /// <param name="channels">Список номеров камер сервера.</param>
    /// <param name="range">Временной диапазон.</param>
    /// <returns>Ссылка на построитель фильтра действий пользователей.</returns>
    IUserActionsFilterBuilder IncludeSnapshoots(VideoServerId serverId, IReadOnlyList<uint> channels, TimeRange range);
}
