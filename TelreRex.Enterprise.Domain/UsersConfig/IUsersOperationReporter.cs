using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Domain.UsersConfig;

/// <summary>
/// Интерфейс определяет методы обработки ошибок, которые могут возникнуть в процессе работы с пользователями видеосервера.
/// </summary>
public interface IUsersOperationReporter : IRepositoryReporter, IGuardantErrorReporter
{
    /// <summary>
    /// Регистрирует проблему отсутствия пользователя.
    /// </summary>
    /// <param name="userName">Имя пользователя.</param>
    void UserNotFound(UserName userName);

    /// <summary>
    /// Регистрирует проблему отсутствия пользователя.
    /// </summary>
    /// <param name="userId">Идентификатор пользователя.</param>
    void UserNotFound(UserId userId);
}
