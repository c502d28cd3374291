/*
 * Analytics-server variant of the role permissions cache; its RemoveServer returns a copy of a
 * role's permissions with one server dropped.
 */
using AdStorage.Entities;
using TelreRex.Enterprise.Domain.Shared;
using System;
using System.Linq;

namespace AdStorage.AdRepository.Cache;

class AnalyticsServersPermissionsCache : PermissionsCache<AnalyticsServerId, RolePermissionsDTO<AnalyticsServerPermissionsDTO>>
{
  public AnalyticsServersPermissionsCache(TimeSpan cacheRefreshPeriod)
    : base(cacheRefreshPeriod)
  {
  }

  protected override RolePermissionsDTO<AnalyticsServerPermissionsDTO> RemoveServer(
    RolePermissionsDTO<AnalyticsServerPermissionsDTO> permissions, AnalyticsServerId serverId)
  {
    // The with expression builds a new record and list, so a value already returned by TryGet
    // keeps its old server list.
    return permissions with
    {
      ServerPermissions = permissions.ServerPermissions.Where(p => p.Id != serverId).ToList()
    };
  }
}
