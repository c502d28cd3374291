using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UsersConfig;

/// <summary>
/// Интерфейс определяет методы обработки ошибок, которые могут возникнуть в процессе работы с ролями пользователей видеосервера.
/// </summary>
public interface IRolesOperationReporter : IRepositoryReporter
{
    /// <summary>
    /// Регистрирует проблему отсутствия роли.
    /// </summary>
    /// <param name="roleId">Идентификатор роли.</param>
    void RoleNotFound(RoleId roleId);
}
