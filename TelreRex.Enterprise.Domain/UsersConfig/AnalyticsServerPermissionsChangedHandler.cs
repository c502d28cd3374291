using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UsersConfig;

/// <summary>
/// Обработчик изменения прав роли пользователей на аналитический сервер.
/// </summary>
/// <param name="roleIdentity">Идентификатор и имя роли.</param>
/// <param name="serverId">Идентификатор аналитического сервера.</param>
/// <param name="permissions">Текущие права роли на аналитический сервер.</param>
public delegate void AnalyticsServerPermissionsChangedHandler(RoleIdentity roleIdentity, AnalyticsServerId serverId, AnalyticsServerPermissions permissions);
