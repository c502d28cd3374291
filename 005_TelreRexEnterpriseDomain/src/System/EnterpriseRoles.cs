namespace TelreRex.Enterprise.Domain.System;

/// <summary>
/// Roles of enterprise users and services.
/// </summary>
public enum EnterpriseRoles
{
    Admin,

    /// <summary>
    /// Обычный пользователь
    /// </summary>
    User,

    /// <summary>
    /// Сторонний сервис, для внешней аутентификации
    /// </summary>
    ExternalService
}
