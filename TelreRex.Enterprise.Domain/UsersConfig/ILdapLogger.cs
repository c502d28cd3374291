namespace TelreRex.Enterprise.Domain.UsersConfig;

/// <summary>
/// Внутренний логгер для данного провайдера.
/// </summary>
public interface ILdapLogger
{
    /// <summary>
    /// Регистрирует проблему подключения к LDAP каталогу.
    /// </summary>
    /// <param name="exception">Возникшее исключение.</param>
    void LdapConnectionFailed(Exception exception);
}
