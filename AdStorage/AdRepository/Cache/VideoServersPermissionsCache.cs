/*
 * Video-server variant of the role permissions cache; RemoveServer returns a copy of a role's
 * permissions without the given video server.
 */
using System;
using System.Linq;
using AdStorage.Entities;
using TelreRex.Enterprise.Domain.Shared;

namespace AdStorage.AdRepository.Cache;

class VideoServersPermissionsCache : PermissionsCache<VideoServerId, RolePermissionsDTO<VideoServerPermissionsDTO>>
{
  public VideoServersPermissionsCache(TimeSpan cacheRefreshPeriod)
    : base(cacheRefreshPeriod)
  {
  }

  protected override RolePermissionsDTO<VideoServerPermissionsDTO> RemoveServer(
    RolePermissionsDTO<VideoServerPermissionsDTO> permissions, VideoServerId serverId)
  {
    // Filtering by Id keeps every other server's entry; the original record and its list are left
    // unchanged.
    return permissions with
    {
      ServerPermissions = permissions.ServerPermissions.Where(p => p.Id != serverId).ToList()
    };
  }
}
