using TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Domain.UsersConfig;

/// <summary>
/// Интерфейс определяет методы обработки ошибок, которые могут возникнуть в процессе работы с пользователями видеосервера.
/// </summary>
public interface IUserOperationReporter : IRepositoryReporter, IGuardantErrorReporter
{
    /// <summary>
    /// Регистрирует проблему отсутствия пользователя.
    /// </summary>
    void UserNotFound();
}
