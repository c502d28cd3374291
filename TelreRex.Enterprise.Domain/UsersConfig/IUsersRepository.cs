using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UsersConfig;

/// <summary>
/// Интерфейс определяет методы доступа к пользователям в видеосервере.
/// </summary>
public interface IUsersRepository
{
    /// <summary>
    /// Событие удаления пользователя.
    /// </summary>
    event Action<UserIdentity> UserRemoved;

    /// <summary>
    /// Событие изменения свойств пользователя.
    /// </summary>
    event Action<UserDescription> UserPropertiesChanged;

    /// <summary>
    /// Событие изменения прав пользователя на систему.
    /// </summary>
    event Action<UserLocalSecurity> UserLocalSecurityChanged;

    /// <summary>
    /// Возможность определенных операций над пользователями и группами.
    /// </summary>
    UserRepositoryCapabilities Capabilities { get; }

    /// <summary>
    /// Возвращает все группу пользователей.
    /// </summary>
    /// <param name="groupId">Идентификатор группы или null.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе поиска групп или пользователей.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Перечень идентификаторов и имен всех пользователей и/или групп или null, если возникла проблема.</returns>
    Task<UserTreeNode> GetTreeItemAsync(UserGroupId? groupId, IUserGroupOperationReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// Возвращает пользователя.
    /// </summary>
    /// <param name="name">Имя пользователя.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе поиска пользователя.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Пользователь или null, если пользователь не существует или возникла проблема.</returns>
    Task<UserDescription> TryGetUserByNameAsync(UserName name, IUserOperationReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// Возвращает пользователя.
    /// </summary>
    /// <param name="userId">Идентификатор пользователя.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе поиска пользователя.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Пользователь или null, если пользователь не существует или возникла проблема.</returns>
    Task<UserIdentity> TryGetUserIdentityByIdAsync(UserId userId, IUserOperationReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// Возвращает пользователя.
    /// </summary>
    /// <param name="userId">Идентификатор пользователя.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе поиска пользователя.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Пользователь или null, если пользователь не существует или возникла проблема.</returns>
    Task<UserDescription> TryGetUserByIdAsync(UserId userId, IUserOperationReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// Добавляет нового пользователя.
    /// </summary>
    /// <param name="name">Имя пользователя.</param>
    /// <param name="password">Пароль пользователя.</param>
    /// <param name="groupId">Группа, в которую добавляется пользователь. Null в случае добавления в корень.</param>
    /// <param name="profileName">Имя профиля.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе добавления пользователя.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Идентификатор и имя созданного пользователя или null, если возникла проблема.</returns>
    Task<UserDescription> TryAddUserAsync(UserName name, string password, UserGroupId? groupId, string profileName, ICreateOrUpdateUserReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// Обновляет пользователя.
    /// </summary>
    /// <param name="userId">Идентификатор пользователя.</param>
    /// <param name="userProperties">Свойства пользователя.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе обновления информации о пользователи.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>True, если операция завершена удачно.</returns>
    Task<bool> TryUpdateUserAsync(UserId userId, UserPropertiesUpdateRequest userProperties, ICreateOrUpdateUserReporter reporter, CancellationToken cancellationToken);
        
    /// <summary>
    /// Удаляет пользователя.
    /// </summary>
    /// <param name="userId">Идентификатор пользователя.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе поиска пользователя.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>True, если операция завершена удачно.</returns>
    Task<bool> TryDeleteUserAsync(UserId userId, IUserOperationReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// Выполняет аутентификацию пользователя.
    /// </summary>
    /// <param name="login">Имя пользователя.</param>
    /// <param name="password">Пароль пользователя.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе аутентификации пользователя.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Идентификатор и имя в случае успеха; в противном случае, null.</returns>
    Task<UserIdentity> TryAuthenticateAsync(UserName login, string password, IUserLoginReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// Добавляет новую группу.
    /// </summary>
    /// <param name="name">Имя группы.</param>
    /// <param name="parentGroupId">Родительская группа или null.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе добавления группы.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    Task<UserGroupDescription> TryAddUserGroupAsync(string name, UserGroupId? parentGroupId, ICreateOrUpdateUserGroupReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// Обновляет группу пользователей.
    /// </summary>
    /// <param name="groupId">Идентификатор группы.</param>
    /// <param name="properties">Новые свойства.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе обновления группы.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>True, если операция успешно завершина; в противном случае, false.</returns>
    Task<bool> TryUpdateUserGroupAsync(UserGroupId groupId, UserGroupProperties properties, ICreateOrUpdateUserGroupReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// Удаляет группу рекурсивно, со всеми дочерними группами.
    /// </summary>
    /// <param name="groupId">Идентификатор группы.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе удаления группы.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>True, если операция успешно завершина; в противном случае, false.</returns>
    Task<bool> TryDeleteUserGroupAsync(UserGroupId groupId, IDeleteUserGroupReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// Обновляет внутренний кэш репозитория.
    /// </summary>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    Task UpdateCacheAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Выполняет поиск пользователей по параметрам.
    /// </summary>
    /// <param name="filter">Строка фильтра.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе выполнения поиска групп.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Список пользователей или пустой список, если никого не найдено.</returns>
    Task<IEnumerable<TreeItem<Entity>>> GetUsersByNameAsync(string filter, IUserGroupOperationReporter reporter, CancellationToken cancellationToken);
        
    /// <summary>
    /// Проверяет списка пользователей на существование и блокировку.
    /// </summary>
    /// <param name="connectedUsers">Список пользователей.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе поиска.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Задача выполнения.</returns>
    Task CheckConnectedUserStillExist(IReadOnlyList<UserId> connectedUsers, IUsersOperationReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// Переносит пользователя в новую группу.
    /// </summary>
    /// <param name="userId">Идентификатор пользователя.</param>
    /// <param name="groupId">Группа, в которую перемещается пользователь. Null в случае перемещения в корень.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе перемещения пользователя.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>True, если перемещение пользователя завершилось успешно; в противном случае, false.</returns>
    Task<bool> TryMoveUserToGroupAsync(UserId userId, UserGroupId? groupId, IMoveUserToGroupReporter reporter, CancellationToken cancellationToken);
}
