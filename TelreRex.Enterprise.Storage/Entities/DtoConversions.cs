/*
 * Extension methods that turn loaded user, group, role and server permission rows into domain
 * values. Security flags are copied one by one into SubjectLocalSecurity. Log and audio
 * permissions are built with their second and fourth Permissions arguments fixed to false.
 */
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Storage.Entities;

/// <summary>
/// Rows to domain values. Users are named by login alone, with an empty domain.
/// </summary>
public static class DtoConversions
{
    /// <summary>
    /// ToUserDescription reuses this, so both methods give the same identity for a row.
    /// </summary>
    public static UserIdentity ToUserIdentity(this UserDTO dto) =>
        new(new UserId(dto.Id), new UserName(string.Empty, dto.Login));

    /// <summary>
    /// A null ProfileName becomes an empty string. The five security flags go across in the same
    /// order that ToLocalSecurity uses for roles.
    /// </summary>
    public static UserDescription ToUserDescription(this UserDTO dto) =>
        new(dto.ToUserIdentity(), new SubjectProperties(dto.ProfileName ?? string.Empty, dto.UseAuthServer,
            new SubjectLocalSecurity(dto.PutWatermark, dto.ForbidSnapshots, dto.ForbidArchiveExport, dto.ForbidReports,
                dto.ForbidSettings)));

    /// <summary>
    /// Only the group's Id is taken.
    /// </summary>
    public static UserGroupId ToUserGroupIdentity(this GroupDTO dto) => new(dto.Id);

    /// <summary>
    /// ToRoleDescription builds its security part through this method.
    /// </summary>
    public static SubjectLocalSecurity ToLocalSecurity(this RoleDTO dto) =>
        new(dto.PutWatermark, dto.ForbidSnapshots, dto.ForbidArchiveExport, dto.ForbidReports, dto.ForbidSettings);

    /// <summary>
    /// MemberOf lists the parent roles, so they must be loaded.
    /// </summary>
    public static RoleDescription ToRoleDescription(this RoleDTO dto) =>
        new(new RoleIdentity(new RoleId(dto.Id), dto.Name),
            new SubjectProperties(dto.ProfileName ?? string.Empty, dto.UseAuthServer, dto.ToLocalSecurity()),
            dto.ParentRoles.Select(r => new RoleIdentity(new RoleId(r.Id), r.Name)).ToArray());

    /// <summary>
    /// Channels come back in their stored order.
    /// </summary>
    public static ServerPermissions ToServerPermissions(this ServerPermissionDTO dto) =>
        new(new Permissions(dto.CanConnectServer, dto.CanSetupServer, dto.CanPlayArchiveServer, dto.CanControlServer),
            new Permissions(dto.CanConnectLog, false, dto.CanPlayArchiveLog, false),
            dto.ChannelPermissions.OrderBy(c => c.OrderNumber)
                .Select(c => new ChannelPermissions(c.CanConnectChannel, c.CanSetupChannel, c.CanPlayArchiveChannel,
                    c.CanControlChannel, new Permissions(c.CanConnectAudio, false, c.CanPlayArchiveAudio, false)))
                .ToArray(),
            new AccessLevel(dto.AccessLevelForEvents),
            dto.TxLimit);
}
