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
    ExternalService,

    /// <summary>
    /// A user with no role of the above; signing it in forces a licence check first.
    /// </summary>
    None,

    // The same roles under other names: Administrator is Admin, Client and Simple are User,
    // NvrObserver is ExternalService.
    Administrator = Admin,
    Client = User,
    Simple = User,
    NvrObserver = ExternalService
}
