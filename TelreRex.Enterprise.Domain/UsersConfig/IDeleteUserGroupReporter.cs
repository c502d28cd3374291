namespace TelreRex.Enterprise.Domain.UsersConfig;

/// <summary>
/// Интерфейс определяет методы обработки ошибок удаления групп пользователей видеосервера.
/// </summary>
public interface IDeleteUserGroupReporter : IUserGroupOperationReporter
{
    /// <summary>
    /// Регистрирует проблему попытки удалить группу, которая уже содержит дочерние элементы.
    /// </summary>
    void UserGroupContainsChildren();
}
