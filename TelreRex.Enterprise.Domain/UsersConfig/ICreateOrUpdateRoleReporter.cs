namespace TelreRex.Enterprise.Domain.UsersConfig;

/// <summary>
/// Интерфейс определяет методы обработки ошибок создания и обновления ролей пользователей видеосервера.
/// </summary>
public interface ICreateOrUpdateRoleReporter : IRoleOperationReporter
{
    /// <summary>
    /// Регистрирует проблему существования другой роли с таким же именем.
    /// </summary>
    /// <param name="name">Имя роли.</param>
    void RoleWithTheSameNameAlreadyExist(string name);
}
