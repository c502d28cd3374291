using TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Domain.UsersConfig;

/// <summary>
/// Интерфейс определяет методы обработки ошибок, которые могут возникнуть в процессе работы с ролями пользователей видеосервера.
/// </summary>
public interface IRoleOperationReporter : IRepositoryReporter
{
    /// <summary>
    /// Регистрирует проблему отсутствия роли.
    /// </summary>
    void RoleNotFound();
}
