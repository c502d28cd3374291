using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UsersConfig;

/// <summary>
/// Интерфейс определяет методы обработки ошибок создания и обновления пользователей видеосервера.
/// </summary>
public interface ICreateOrUpdateUserReporter : IUserOperationReporter, IUserGroupOperationReporter
{
    /// <summary>
    /// Регистрирует проблему существования другого пользователя с таким же именем.
    /// </summary>
    /// <param name="name">Имя пользователя.</param>
    void UserWithTheSameNameAlreadyExist(UserName name);
}
