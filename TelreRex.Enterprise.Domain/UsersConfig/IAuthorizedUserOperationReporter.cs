using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Domain.UsersConfig;

/// <summary>
/// Интерфейс определяет методы обработки ошибок, которые могут возникнуть в процессе работы с пользователями видеосервера и их ролями.
/// </summary>
/// <remarks>Требует проверки прав авторизованного пользователя на модификацию.</remarks>
public interface IAuthorizedUserOperationReporter : IUserOperationReporter
{
    /// <summary>
    /// Регистрирует проблему с недостаточными правами авторизованного пользователя.
    /// </summary>
    void UserNotAuthorized();
}
