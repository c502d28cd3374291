using TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Domain.UsersConfig;

/// <summary>
/// Интерфейс определяет методы обработки ошибок, которые могут возникнуть в процессе работы с группами пользователей видеосервера.
/// </summary>
public interface IUserGroupOperationReporter : IRepositoryReporter
{
    /// <summary>
    /// Регистрирует проблему отсутствия группы.
    /// </summary>
    void UserGroupNotFound();
}
