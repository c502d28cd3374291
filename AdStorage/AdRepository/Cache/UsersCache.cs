using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Caching.Memory;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace AdStorage.AdRepository.Cache;

/// <summary>
/// Users by id and by account name, and one level of the users tree per group; every entry
/// slide-expires after cacheRefreshPeriod without a read. A name hit counts only when the asked
/// domain is empty or the user's own, as in the directory lookup.
/// </summary>
sealed class UsersCache : IDisposable
{
  private static readonly object RootTreeKey = new();

  private readonly object _syncRoot = new();

  private MemoryCache UsersById { get; set; } = new(new MemoryCacheOptions());

  private MemoryCache UsersByName { get; set; } = new(new MemoryCacheOptions());

  private MemoryCache Tree { get; set; } = new(new MemoryCacheOptions());

  private MemoryCacheEntryOptions EntryOptions { get; }

  public UsersCache(TimeSpan cacheRefreshPeriod)
  {
    EntryOptions = new MemoryCacheEntryOptions().SetSlidingExpiration(cacheRefreshPeriod);
  }

  private static object TreeKey(UserGroupId? groupId) => groupId.HasValue ? groupId.Value : RootTreeKey;

  private static string NameKey(string name) => name.ToUpperInvariant();

  public bool TryGetTreeItem(UserGroupId? groupId, [NotNullWhen(true)] out UserTreeNode? treeItem)
  {
    lock (_syncRoot)
    {
      return Tree.TryGetValue(TreeKey(groupId), out treeItem) && treeItem != null;
    }
  }

  public void Set(UserTreeNode treeItem)
  {
    lock (_syncRoot)
    {
      Tree.Set(TreeKey(treeItem.Group?.Id), treeItem, EntryOptions);
    }
  }

  public bool TryGetUserById(UserId userId, [NotNullWhen(true)] out UserDescription? user)
  {
    lock (_syncRoot)
    {
      return UsersById.TryGetValue(userId, out user) && user != null;
    }
  }

  public bool TryGetUserByName(UserName login, [NotNullWhen(true)] out UserDescription? user)
  {
    lock (_syncRoot)
    {
      if (UsersByName.TryGetValue(NameKey(login.Name), out user) && user != null &&
          (string.IsNullOrEmpty(login.Domain) ||
           string.Equals(login.Domain, user.UserIdentity.UserName.Domain, StringComparison.OrdinalIgnoreCase)))
      {
        return true;
      }
    }

    user = null;
    return false;
  }

  public void Set(UserDescription user)
  {
    lock (_syncRoot)
    {
      UsersById.Set(user.UserIdentity.Id, user, EntryOptions);
      UsersByName.Set(NameKey(user.UserIdentity.UserName.Name), user, EntryOptions);
    }
  }

  /// <summary>
  /// Applies the written properties to a cached user and returns the new description; false when
  /// the user is not cached. The login is not written to the directory, so it is not changed here.
  /// Tree levels, which hold the old description, are dropped.
  /// </summary>
  public bool TryUpdateUserProperties(UserId userId, UserPropertiesUpdateRequest request,
    [NotNullWhen(true)] out UserDescription? user)
  {
    lock (_syncRoot)
    {
      if (!TryGetUserById(userId, out user))
      {
        return false;
      }

      if (request.Properties != null)
      {
        var propertiesChanged = false;
        var localSecurityChanged = false;
        user = user with
        {
          Properties = user.Properties.With(request.Properties, ref propertiesChanged, ref localSecurityChanged)
        };
      }

      Set(user);
      Tree.Dispose();
      Tree = new MemoryCache(new MemoryCacheOptions());
      return true;
    }
  }

  public void Reset()
  {
    lock (_syncRoot)
    {
      Dispose();
      UsersById = new MemoryCache(new MemoryCacheOptions());
      UsersByName = new MemoryCache(new MemoryCacheOptions());
      Tree = new MemoryCache(new MemoryCacheOptions());
    }
  }

  public void Dispose()
  {
    lock (_syncRoot)
    {
      UsersById.Dispose();
      UsersByName.Dispose();
      Tree.Dispose();
    }
  }
}
