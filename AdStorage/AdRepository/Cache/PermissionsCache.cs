/*
 * Holds one permissions value per role in a MemoryCache whose entries expire after the refresh
 * period unless read or written again. TryGet takes the shared lock, while Set,
 * RemoveServerForAllRoles and Reset take the exclusive one, so Reset can swap in a new cache
 * without a reader using the disposed one. Derived classes supply RemoveServer, which
 * RemoveServerForAllRoles applies to every cached role to strip one server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using AdStorage.Entities;
using Microsoft.Extensions.Caching.Memory;
using TelreRex.Enterprise.Commons;
using TelreRex.Enterprise.Domain.Shared;

namespace AdStorage.AdRepository.Cache;

abstract class PermissionsCache<TId, TServerPermissionsDTO> : IDisposable
  where TId : IServerId
{
  private MemoryCache MemoryCache { get; set; }

  /// <summary>
  /// Guards the MemoryCache reference as well as its contents, because Reset replaces the instance.
  /// </summary>
  private ReaderWriterLockSlim PermissionsCacheSyncRoot { get; } = new();

  private IDisposable CreatePermissionsReadLock()
  {
    // The token receives both the enter and exit actions; callers hold it in a using block around
    // the guarded access.
    return new DisposableToken<ReaderWriterLockSlim>(
      PermissionsCacheSyncRoot, @lock => @lock.EnterReadLock(), @lock => @lock.ExitReadLock());
  }

  private IDisposable CreatePermissionsWriteLock()
  {
    return new DisposableToken<ReaderWriterLockSlim>(
      PermissionsCacheSyncRoot, @lock => @lock.EnterWriteLock(), @lock => @lock.ExitWriteLock());
  }

  private readonly MemoryCacheOptions _memoryCacheOptions;
  private MemoryCacheEntryOptions PermissionsCacheEntryOptions { get; }

  protected abstract TServerPermissionsDTO RemoveServer(TServerPermissionsDTO dto, TId serverId);

  protected PermissionsCache(TimeSpan cacheRefreshPeriod)
  {
    // Kept so Reset can build the replacement cache with the same options.
    _memoryCacheOptions = new MemoryCacheOptions();
    MemoryCache = new MemoryCache(_memoryCacheOptions);

    PermissionsCacheEntryOptions = new MemoryCacheEntryOptions()
      .SetSlidingExpiration(cacheRefreshPeriod);
  }

  public virtual void Dispose()
  {
    PermissionsCacheSyncRoot.Dispose();
    MemoryCache.Dispose();
  }

  public void Reset()
  {
    using (CreatePermissionsWriteLock())
    {
      // The old cache is disposed and replaced under the write lock, so every cached role is
      // dropped at once.
      MemoryCache.Dispose();
      MemoryCache = new MemoryCache(_memoryCacheOptions);
    }
  }

  public bool TryGet(RoleId roleId, [NotNullWhen(true)] out TServerPermissionsDTO? cachedValue)
  {
    using (CreatePermissionsReadLock())
    {
      if (MemoryCache.TryGetValue(roleId, out cachedValue))
      {
        return true;
      }
    }

    return false;
  }

  public void Set(RoleId roleId, TServerPermissionsDTO permissions)
  {
    using (CreatePermissionsWriteLock())
    {
      MemoryCache.Set(roleId, permissions, PermissionsCacheEntryOptions);
    }
  }

  public void RemoveServerForAllRoles(IReadOnlyList<RoleId> roleIds, TId serverId)
  {
    using (CreatePermissionsWriteLock())
    {
      foreach (RoleId roleId in roleIds)
      {
        // Only roles already cached are rewritten; an uncached role is skipped. Example: roles [A,
        // B], only A cached with servers [s1, s2], serverId s1 leaves A with [s2]. The Set also
        // restarts A's sliding expiration.
        if (MemoryCache.TryGetValue(roleId, out TServerPermissionsDTO? permissions))
        {
          MemoryCache.Set(roleId, this.RemoveServer(permissions, serverId), PermissionsCacheEntryOptions);
        }
      }
    }
  }
}
