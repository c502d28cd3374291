using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UsersConfig;

/// <summary>
/// Интерфейс определяет методы репозитория профилей пользователей и назначения прав ролям и пользователям.
/// </summary>
public interface IUsersProfilesRepository
{
    /// <summary>
    /// Возвращает имя профиля для пользователя.
    /// </summary>
    /// <param name="userId">Идентификатор пользователя.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе поиска профиля.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Имя назначенного пользователю профиля или null, если профиль не найден.</returns>
    Task<string> TryGetProfileNameForUser(UserId userId, ISearchAllRolesForUserReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// Возвращает все профили пользователей.
    /// </summary>
    /// <param name="reporter">Сообщатель о проблемах в процессе поиска профилей.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Список имен профилей или null, если возникли проблемы.</returns>
    Task<IReadOnlyList<string>> GetProfilesNames(IFileOperationReporter reporter, CancellationToken cancellationToken);
        
    /// <summary>
    /// Возвращает информацию о профиле пользователя.
    /// </summary>
    /// <param name="profileName">Имя профиля.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе сохранения профиля.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Профиль пользователя в байтовом представлении или null, если профиль не найден или возникли проблемы.</returns>
    Task<byte[]> TryGetAppProfileBytes(string profileName, IFileOperationReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// Сохраняет профиль пользователя.
    /// </summary>
    /// <param name="name">Имя профиля профиля.</param>
    /// <param name="data">Данные профиля.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе сохранения профиля.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>True, если операция выполнена успешно; в противном случае, false.</returns>
    Task<bool> SaveProfileAsync(string name, byte[] data, IFileOperationReporter reporter, CancellationToken cancellationToken);
  
    /// <summary>
    /// Удаляет профиль пользователя.
    /// </summary>
    /// <param name="name">Имя профиля профиля.</param>
    /// <param name="reporter">Сообщатель о проблемах в процессе сохранения профиля.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>True, если операция выполнена успешно; в противном случае, false.</returns>
    Task<bool> RemoveProfileAsync(string name, IFileOperationReporter reporter, CancellationToken cancellationToken);

}
