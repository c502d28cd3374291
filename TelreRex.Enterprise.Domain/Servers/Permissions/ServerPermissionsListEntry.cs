/*
 * Pairs a permissions value of any type with its role.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.Servers.Permissions;

public record ServerPermissionsListEntry<TPermissions>(TPermissions Permissions, RoleIdentity Role);
