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
    /// A user with no role of the above; it gets no access until its licence is checked.
    /// </summary>
    None,

    // Other names the API uses for the same roles.
    Administrator = Admin,
    Client = User,
    Simple = User,
    NvrObserver = ExternalService
}
