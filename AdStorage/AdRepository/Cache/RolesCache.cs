/*
 * Caches role data in three separately locked stores: a dictionary of role descriptions with no
 * expiry, a MemoryCache of full role graph entries with a sliding expiration, and a MemoryCache of
 * each user's direct roles. Writes to descriptions and full info are mirrored into each other so a
 * role's description matches in both. The whole-list read succeeds only after Set has stored a
 * complete list, and Reset clears all three stores and that flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Caching.Memory;
using TelreRex.Enterprise.Commons;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace AdStorage.AdRepository.Cache;

sealed class RolesCache : IDisposable
{
  /// <summary>
  /// Set to true only by Set(list) and back to false by Reset; single-role writes add to the
  /// dictionary without changing it.
  /// </summary>
  private bool IsDescriptionsCacheComplete { get; set; }

  /// <summary>
  /// Static, so every instance builds its caches from one shared options object.
  /// </summary>
  private static readonly MemoryCacheOptions MemoryCacheOptions = new MemoryCacheOptions();

  private Dictionary<RoleId, RoleDescription> DescriptionsCache { get; set; }

  private Microsoft.Extensions.Caching.Memory.MemoryCache FullInfoCache { get; set; }

  /// <summary>
  /// Entries here are stored without entry options, so they stay until Reset rather than sliding
  /// out.
  /// </summary>
  private Microsoft.Extensions.Caching.Memory.MemoryCache UserRolesCache { get; set; }

  private MemoryCacheEntryOptions RolesCacheEntryOptions { get; }

  private ReaderWriterLockSlim DescriptionsSyncRoot { get; } = new();

  private ReaderWriterLockSlim FullInfoSyncRoot { get; } = new();

  private ReaderWriterLockSlim UserRolesSyncRoot { get; } = new();

  public RolesCache(TimeSpan cacheRefreshPeriod)
  {
    RolesCacheEntryOptions = new MemoryCacheEntryOptions()
      .SetSlidingExpiration(cacheRefreshPeriod);
    DescriptionsCache = new();
    FullInfoCache = new Microsoft.Extensions.Caching.Memory.MemoryCache(MemoryCacheOptions);
    UserRolesCache = new Microsoft.Extensions.Caching.Memory.MemoryCache(MemoryCacheOptions);
  }

  public void Dispose()
  {
    // The dictionary is cleared under its lock before the locks themselves are disposed.
    using (CreateWriteLock(DescriptionsSyncRoot))
    {
      DescriptionsCache.Clear();
    }

    FullInfoCache.Dispose();

    DescriptionsSyncRoot.Dispose();
    FullInfoSyncRoot.Dispose();
    UserRolesSyncRoot.Dispose();
  }

  private static IDisposable CreateReadLock(ReaderWriterLockSlim rwLock)
  {
    return new DisposableToken<ReaderWriterLockSlim>(rwLock, @lock => @lock.EnterReadLock(), @lock => @lock.ExitReadLock());
  }

  private static IDisposable CreateWriteLock(ReaderWriterLockSlim rwLock)
  {
    return new DisposableToken<ReaderWriterLockSlim>(rwLock, @lock => @lock.EnterWriteLock(), @lock => @lock.ExitWriteLock());
  }

  public bool TryGet([NotNullWhen(true)] out IReadOnlyList<RoleDescription>? cachedValue)
  {
    using (CreateReadLock(DescriptionsSyncRoot))
    {
      if (IsDescriptionsCacheComplete)
      {
        // Copies the values into a new list, so later writes do not change what the caller holds.
        cachedValue = DescriptionsCache.Values.ToList();
        return true;
      }
    }

    cachedValue = null;
    return false;
  }

  public void Set(IReadOnlyList<RoleDescription> value)
  {
    using (CreateWriteLock(DescriptionsSyncRoot))
    {
      // Replaces the whole dictionary, dropping any single entries not in value; ToDictionary
      // throws if two descriptions share an Id.
      DescriptionsCache = value.ToDictionary(role => role.Identity.Id);
      IsDescriptionsCacheComplete = true;
    }
  }

  public bool TryGetRoleById(RoleId roleId, [NotNullWhen(true)] out RoleDescription? cachedValue)
  {
    using (CreateReadLock(DescriptionsSyncRoot))
    {
      // Answers from single entries too, even while the full list is not complete.
      if (DescriptionsCache.TryGetValue(roleId, out cachedValue))
      {
        return true;
      }
    }

    cachedValue = null;
    return false;
  }

  public void SetDescription(RoleId roleId, RoleDescription value)
  {
    using (CreateWriteLock(DescriptionsSyncRoot))
    {
      DescriptionsCache[roleId] = value;
    }

    // The two locks are taken one after the other, never nested, so no lock order is needed
    // between them.
    using (CreateWriteLock(FullInfoSyncRoot))
    {
      // The full entry is updated only if cached; the new Set restarts its sliding expiration.
      if (FullInfoCache.TryGetValue(roleId, out RoleGraphEntry fullInfo))
      {
        fullInfo = fullInfo with { Description = value };
        FullInfoCache.Set(roleId, fullInfo, RolesCacheEntryOptions);
      }
    }
  }

  public bool TryGetFullInfo(RoleId roleId, [NotNullWhen(true)] out RoleGraphEntry? cachedValue)
  {
    using (CreateReadLock(FullInfoSyncRoot))
    {
      if (FullInfoCache.TryGetValue(roleId, out cachedValue))
      {
        return true;
      }
    }

    return false;
  }

  public void SetFullInfo(RoleId roleId, RoleGraphEntry role)
  {
    using (CreateWriteLock(FullInfoSyncRoot))
    {
      FullInfoCache.Set(roleId, role, RolesCacheEntryOptions);
    }

    using (CreateWriteLock(DescriptionsSyncRoot))
    {
      // Keeps the description store in step with the newly cached full entry.
      DescriptionsCache[roleId] = role.Description;
    }
  }

  public bool TryUpdateRoleProperties(
    RoleId roleId, RolePropertiesUpdateRequest properties, ref bool localSecurityChanged, ref bool propertiesChanged,
    [NotNullWhen(true)] out RoleDescription? newDescription)
  {
    // Returns false when the request carries neither a name nor properties, or when the role's
    // description is not cached.
    if (properties.RoleName != null || properties.Properties != null)
    {
      if (this.TryGetRoleById(roleId, out RoleDescription description))
      {
        if (properties.RoleName != null)
        {
          // Flags are only ever set to true here, never cleared, so a caller can gather changes
          // over several calls. Example: current name "Ops" and request name "Ops" leaves
          // propertiesChanged as it was.
          if (description.Identity.Name != properties.RoleName)
          {
            description = description with { Identity = description.Identity with { Name = properties.RoleName } };
            propertiesChanged = true;
          }
        }

        if (properties.Properties != null)
        {
          // Both flags are passed by ref into With, which combines the requested properties with
          // the current ones.
          description = description with
          {
            Properties = description.Properties.With(
              properties.Properties, ref propertiesChanged, ref localSecurityChanged)
          };
        }

        // Runs even when nothing changed, which also rewrites any cached full entry with the same
        // description.
        this.SetDescription(roleId, description);
        newDescription = description;
        return true;
      }
    }

    newDescription = null;
    return false;
  }

  public bool TryGetDirectRoles(UserId userId, [NotNullWhen(true)] out IReadOnlyList<RoleDescription>? roles)
  {
    using (CreateReadLock(UserRolesSyncRoot))
    {
      // A stored null list is treated as a miss.
      if (UserRolesCache.TryGetValue(userId, out roles) && roles != null)
      {
        return true;
      }
    }

    return false;
  }

  public void SetUserRoles(UserId userId, IReadOnlyList<RoleDescription> roles)
  {
    using (CreateWriteLock(UserRolesSyncRoot))
    {
      UserRolesCache.Set(userId, roles);
    }
  }

  public void Reset()
  {
    // Each store is cleared under its own lock in turn, so a concurrent reader may briefly see
    // some stores cleared and others not.
    using (CreateWriteLock(UserRolesSyncRoot))
    {
      UserRolesCache.Dispose();
      UserRolesCache = new Microsoft.Extensions.Caching.Memory.MemoryCache(MemoryCacheOptions);
    }

    using (CreateWriteLock(DescriptionsSyncRoot))
    {
      DescriptionsCache.Clear();
      IsDescriptionsCacheComplete = false;
    }

    using (CreateWriteLock(FullInfoSyncRoot))
    {
      FullInfoCache.Dispose();
      FullInfoCache = new Microsoft.Extensions.Caching.Memory.MemoryCache(MemoryCacheOptions);
    }
  }
}
