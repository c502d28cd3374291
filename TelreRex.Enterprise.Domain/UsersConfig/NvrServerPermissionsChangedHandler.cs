using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UsersConfig;

/// <summary>
/// Обработчик изменения прав роли пользователей на сервер записи.
/// </summary>
/// <param name="roleIdentity">Идентификатор и имя роли.</param>
/// <param name="serverId">Идентификатор сервера записи.</param>
/// <param name="permissions">Текущие права роли на сервер записи.</param>
public delegate void NvrServerPermissionsChangedHandler(RoleIdentity roleIdentity, NvrServerId serverId, NvrServerPermissions permissions);
