namespace TelreRex.Enterprise.Domain.UsersConfig;

/// <summary>
/// Интерфейс определяет методы обработки ошибок аутентификации пользователей видеосервера.
/// </summary>
public interface IUserLoginReporter : IUserOperationReporter
{
    /// <summary>
    /// Регистрирует проблему неправильного пароля.
    /// </summary>
    void InvalidPassword();
}
