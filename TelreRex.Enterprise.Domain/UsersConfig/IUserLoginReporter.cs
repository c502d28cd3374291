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

    /// <summary>
    /// The stored password hash was made in demo mode, by the key, or by an unknown method
    /// (IGuardantDecodeErrorReporter's reports, met while the password is checked).
    /// </summary>
    void DemoModeDataDetected();

    void KeyModeDataDetected();

    void UnknownEncodeMethod(int methodCode);
}
