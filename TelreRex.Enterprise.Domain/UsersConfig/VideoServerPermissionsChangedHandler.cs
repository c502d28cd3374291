using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;

namespace TelreRex.Enterprise.Domain.UsersConfig;

/// <summary>
/// Обработчик изменения прав роли пользователей на видеосервер.
/// </summary>
/// <param name="roleIdentity">Идентификатор и имя роли.</param>
/// <param name="serverId">Идентификатор видеосервера.</param>
/// <param name="permissions">Текущие права роли на видеосервер.</param>
public delegate void VideoServerPermissionsChangedHandler(RoleIdentity roleIdentity, VideoServerId serverId, ServerPermissions permissions);
