/*
 * NVR-server variant of the role permissions cache; RemoveServer strips one NVR server from a
 * role's permissions by building a new record.
 */
using AdStorage.Entities;
using TelreRex.Enterprise.Domain.Shared;
using System;
using System.Linq;

namespace AdStorage.AdRepository.Cache;

class NvrServersPermissionsCache : PermissionsCache<NvrServerId, RolePermissionsDTO<NvrServerPermissionsDTO>>
{
  public NvrServersPermissionsCache(TimeSpan cacheRefreshPeriod)
    : base(cacheRefreshPeriod)
  {
  }

  protected override RolePermissionsDTO<NvrServerPermissionsDTO> RemoveServer(
    RolePermissionsDTO<NvrServerPermissionsDTO> permissions, NvrServerId serverId)
  {
    // Every entry whose Id equals serverId is filtered out; if none match, the copy holds the same
    // entries in a new list.
    return permissions with
    {
      ServerPermissions = permissions.ServerPermissions.Where(p => p.Id != serverId).ToList()
    };
  }
}
