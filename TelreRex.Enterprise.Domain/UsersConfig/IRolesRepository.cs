using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;

namespace TelreRex.Enterprise.Domain.UsersConfig;

/// <summary>
/// Интерфейс определяет методы доступа к ролям пользователей в видеосервере.
/// </summary>
public interface IRolesRepository
{
    /// <summary>
    /// Событие удаления роли.
    /// </summary>
    event Action<RoleIdentity> RoleRemoved;
        
    /// <summary>
    /// Событие изменения свойств роли.
    /// </summary>
    event Action<RoleGraphEntry> RoleRelationsChanged;

    /// <summary>
    /// Событие изменения свойств роли.
    /// </summary>
    event Action<RoleDescription> RolePropertiesChanged;

    /// <summary>
    /// Событие изменения прав роли на систему.
    /// </summary>
    event Action<RoleLocalSecurity> RoleLocalSecurityChanged;
        
    /// <summary>
    /// Событие изменения прав роли пользователей на видеосервер.
    /// </summary>
    event VideoServerPermissionsChangedHandler VideoServerPermissionsChanged;

    /// <summary>
    /// Событие изменения прав роли пользователей на аналитический сервер.
    /// </summary>
    event AnalyticsServerPermissionsChangedHandler AnalyticsServerPermissionsChanged;
        
    /// <summary>
    /// Событие изменения прав роли пользователей на сервер записи.
    /// </summary>
    event NvrServerPermissionsChangedHandler NvrServerPermissionsChanged;
        
    /// <summary>
    /// Событие обновления внутреннего кэша репозиторий.
    /// </summary>
    event Action CacheUpdated;

    /// <summary>
    /// Возможность определенных операций над ролями и группами.
    /// </summary>
    RolesRepositoryCapabilities Capabilities { get; }

    /// <summary>
    /// Добавляет новую роль.
    /// </summary>
    /// <param name="name">Имя роли.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе добавления роли.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Идентификатор и имя созданной роли или null в случае возникновения проблемы.</returns>
    Task<RoleIdentity> TryAddRoleAsync(string name, ICreateOrUpdateRoleReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// Обновляет родительскую группу роли.
    /// </summary>
    /// <param name="id">Идентификатор роли.</param>
    /// <param name="relations">Параметры.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе поиска роли.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>True, если операция завершена удачно; в противном случае, false.</returns>
    Task<bool> TryUpdateRoleRelationsAsync(RoleId id, RoleRelations relations, IRoleOperationReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// Обновляет свойства роли.
    /// </summary>
    /// <param name="id">Идентификатор роли.</param>
    /// <param name="properties">Новые свойства.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе обновления роли.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>True, если операция завершена удачно; в противном случае, false.</returns>
    Task<bool> TryUpdateRolePropertiesAsync(RoleId id, RolePropertiesUpdateRequest properties, ICreateOrUpdateRoleReporter reporter, CancellationToken cancellationToken);
        
    /// <summary>
    /// Удаляет роль.
    /// </summary>
    /// <param name="id">Идентификатор роли.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе поиска роли.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>True, если операция завершена удачно; в противном случае, false.</returns>
    Task<bool> TryDeleteRoleAsync(RoleId id, IRoleOperationReporter reporter, CancellationToken cancellationToken);
        
    /// <summary>
    /// Возвращает все существующие роли и/или группы.
    /// </summary>
    /// <param name="filter">Строка фильтра.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе получения ролей.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Перечень ролей или null, если возникла проблема.</returns>
    Task<IReadOnlyList<RoleDescription>> GetRolesAsync(string filter, IRolesOperationReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// Возвращает роль.
    /// </summary>
    /// <param name="roleId">Идентификатор роли.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе поиска роли.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Роль или null, если роль не существует или возникла проблема.</returns>
    Task<RoleDescription> TryGetRoleAsync(RoleId roleId, IRoleOperationReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// Возвращает имена ролей.
    /// </summary>
    /// <param name="rolesIds">Список идентификаторов ролей.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе поиска роли.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Список имен, отображаемых в том же порядке, что были указаны.</returns>
    Task<IDictionary<RoleId, string>> TryGetRolesNamesAsync(
        IReadOnlyList<RoleId> rolesIds,
        IRolesOperationReporter reporter,
        CancellationToken cancellationToken);

    /// <summary>
    /// Возвращает роль.
    /// </summary>
    /// <param name="roleId">Идентификатор роли.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе поиска роли.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Роль или null, если роль не существует или возникла проблема.</returns>
    Task<RoleGraphEntry> TryGetRoleFullInfoAsync(RoleId roleId, IRoleOperationReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// Возвращает прямые роли, назначенные пользователю. Группы не учитываются.
    /// </summary>
    /// <param name="userId">Идентификатор пользователя.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе поиска роли.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Перечень идентификаторов и имен все ролей и/или null, если возникла проблема.</returns>
    Task<IReadOnlyList<RoleDescription>> TryGetDirectRolesForUserAsync(UserId userId, IUserOperationReporter reporter, CancellationToken cancellationToken);
        
    /// <summary>
    /// Возвращает список серверов, к которым есть доступ у роли.
    /// </summary>
    /// <param name="roleId">Идентификатор роли.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе поиска роли.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Список серверов к которым есть доступ или null, если возникла проблема.</returns>
    Task<IReadOnlyList<VideoServerId>> TryGetVideoServersAsync(RoleId roleId, IRoleOperationReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// Возвращает права роли пользователей на видеосервер.
    /// </summary>
    /// <param name="roleId">Идентификатор роли.</param>
    /// <param name="serverId">Идентификатор сервера.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе поиска роли.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Права роли пользователей или null, если возникла проблема.</returns>
    Task<ServerPermissions> TryGetServerPermissionsAsync(RoleId roleId, VideoServerId serverId, IServerPermissionsOperationReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// Добавляет или обновляет права роли пользователей на доступ к серверу.
    /// </summary>
    /// <param name="roleId">Идентификатор роли.</param>
    /// <param name="serverId">Идентификатор сервера.</param>
    /// <param name="getNewPermissions">Функция определения новых прав роли.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе добавления или обновления текущих прав.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>True, если операция завершена удачно; в противном случае, false.</returns>
    Task<bool> TryAddOrUpdateServerPermissionsAsync(
        RoleId roleId,
        VideoServerId serverId,
        Func<IServerPermissions, ServerPermissions> getNewPermissions,
        IServerPermissionsOperationReporter reporter,
        CancellationToken cancellationToken);

    /// <summary>
    /// Удаляет права роли пользователей на видеосервер.
    /// </summary>
    /// <param name="roleId">Идентификатор роли.</param>
    /// <param name="serverId">Идентификатор сервера.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе поиска роли.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>True, если операция завершена удачно; в противном случае, false.</returns>
    Task<bool> TryDeleteServerPermissionsAsync(RoleId roleId, VideoServerId serverId, IServerPermissionsOperationReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// Удаляет обращения к серверу для всех ролей.
    /// </summary>
    /// <param name="serverId">Серверный идентификатор.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе удаления.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Список идентификаторов ролей, у которых был удалён сервер.</returns>
    Task<IReadOnlyList<RoleId>> RemoveServerForAllRolesAsync(
        VideoServerId serverId,
        IRepositoryReporter reporter,
        CancellationToken cancellationToken);

    /// <summary>
    /// Возвращает список аналитических серверов, к которым есть доступ у роли.
    /// </summary>
    /// <param name="roleId">Идентификатор роли.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе поиска роли.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Список серверов к которым есть доступ или null, если возникла проблема.</returns>
    Task<IReadOnlyList<AnalyticsServerId>> TryGetAnalyticsServersAsync(RoleId roleId, IRoleOperationReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// Возвращает права роли пользователей на аналитический сервер.
    /// </summary>
    /// <param name="roleId">Идентификатор роли.</param>
    /// <param name="serverId">Идентификатор сервера.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе поиска роли.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Права роли пользователей или null, если возникла проблема.</returns>
    Task<AnalyticsServerPermissions?> TryGetServerPermissionsAsync(RoleId roleId, AnalyticsServerId serverId, IServerPermissionsOperationReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// Добавляет или обновляет права роли пользователей на доступ к серверу.
    /// </summary>
    /// <param name="roleId">Идентификатор роли.</param>
    /// <param name="serverId">Идентификатор сервера.</param>
    /// <param name="getNewPermissions">Функция определения новых прав роли.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе добавления или обновления текущих прав.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>True, если операция завершена удачно; в противном случае, false.</returns>
    Task<bool> TryAddOrUpdateServerPermissionsAsync(
        RoleId roleId,
        AnalyticsServerId serverId,
        Func<AnalyticsServerPermissions?, AnalyticsServerPermissions> getNewPermissions,
        IServerPermissionsOperationReporter reporter,
        CancellationToken cancellationToken);

    /// <summary>
    /// Удаляет права роли пользователей на аналитический сервер.
    /// </summary>
    /// <param name="roleId">Идентификатор роли.</param>
    /// <param name="serverId">Идентификатор сервера.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе поиска роли.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>True, если операция завершена удачно; в противном случае, false.</returns>
    Task<bool> TryDeleteServerPermissionsAsync(RoleId roleId, AnalyticsServerId serverId, IServerPermissionsOperationReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// Удаляет обращения к серверу для всех ролей.
    /// </summary>
    /// <param name="serverId">Серверный идентификатор.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе удаления.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Список идентификаторов ролей, у которых был удалён сервер.</returns>
    Task<IReadOnlyList<RoleId>> RemoveServerForAllRolesAsync(
        AnalyticsServerId serverId,
        IRepositoryReporter reporter,
        CancellationToken cancellationToken);

    /// <summary>
    /// Возвращает список серверов записи, к которым есть доступ у роли.
    /// </summary>
    /// <param name="roleId">Идентификатор роли.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе поиска роли.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Список серверов к которым есть доступ или null, если возникла проблема.</returns>
    Task<IReadOnlyList<NvrServerId>> TryGetNvrServersAsync(RoleId roleId, IRoleOperationReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// Возвращает права роли пользователей на сервер записи.
    /// </summary>
    /// <param name="roleId">Идентификатор роли.</param>
    /// <param name="serverId">Идентификатор сервера.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе поиска роли.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Права роли пользователей или null, если возникла проблема.</returns>
    Task<NvrServerPermissions> TryGetServerPermissionsAsync(RoleId roleId, NvrServerId serverId, IServerPermissionsOperationReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// Добавляет или обновляет права роли пользователей на доступ к серверу.
    /// </summary>
    /// <param name="roleId">Идентификатор роли.</param>
    /// <param name="serverId">Идентификатор сервера.</param>
    /// <param name="getNewPermissions">Функция определения новых прав роли.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе добавления или обновления текущих прав.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>True, если операция завершена удачно; в противном случае, false.</returns>
    Task<bool> TryAddOrUpdateServerPermissionsAsync(
        RoleId roleId,
        NvrServerId serverId,
        Func<NvrServerPermissions, NvrServerPermissions> getNewPermissions,
        IServerPermissionsOperationReporter reporter,
        CancellationToken cancellationToken);

    /// <summary>
    /// Удаляет права роли пользователей на сервер записи.
    /// </summary>
    /// <param name="roleId">Идентификатор роли.</param>
    /// <param name="serverId">Идентификатор сервера.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе поиска роли.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>True, если операция завершена удачно; в противном случае, false.</returns>
    Task<bool> TryDeleteServerPermissionsAsync(RoleId roleId, NvrServerId serverId, IServerPermissionsOperationReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// Удаляет обращения к серверу для всех ролей.
    /// </summary>
    /// <param name="serverId">Серверный идентификатор.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе удаления.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Список идентификаторов ролей, у которых был удалён сервер.</returns>
    Task<IReadOnlyList<RoleId>> RemoveServerForAllRolesAsync(
        NvrServerId serverId,
        IRepositoryReporter reporter,
        CancellationToken cancellationToken);

    /// <summary>
    /// Обновляет внутренний кэш репозитория.
    /// </summary>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    Task UpdateCacheAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Проверяет список ролей на существование.
    /// </summary>
    /// <param name="roles">Список ролей.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Задача выполнения.</returns>
    Task CheckRolesStillExist(
        IReadOnlyList<RoleIdentity> roles,
        IRolesOperationReporter reporter,
        CancellationToken cancellationToken);
}
