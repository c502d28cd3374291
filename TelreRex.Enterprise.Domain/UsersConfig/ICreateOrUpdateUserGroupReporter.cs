namespace TelreRex.Enterprise.Domain.UsersConfig;

/// <summary>
/// Интерфейс определяет методы обработки ошибок создания и обновления групп пользователей видеосервера.
/// </summary>
public interface ICreateOrUpdateUserGroupReporter : IUserGroupOperationReporter
{
    /// <summary>
    /// Регистрирует проблему существования другой группы с таким же именем.
    /// </summary>
    /// <param name="name">Имя группы.</param>
    void UserGroupWithTheSameNameAlreadyExist(string name);
}
