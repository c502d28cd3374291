/*
 * Serves users, roles and per-server permissions from an LDAP directory, with a cache in front of
 * each kind of data. Most reads check their cache first. On a miss they query the directory
 * through LdapClient, turn cancellation and other exceptions into reporter calls, and store only
 * non-null results, so a failed lookup is retried next time. Permission writes for analytics, NVR
 * and video servers share one pattern: load the role's full server list, build a changed copy,
 * write the whole list back, and only after a successful write replace the cache entry and raise
 * the matching change event. Creating, deleting or moving users, groups and roles only reports
 * NotImplemented. UpdateCacheAsync empties every cache and raises CacheUpdated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using AdStorage.AdRepository.Cache;
using AdStorage.Entities;
using Novell.Directory.Ldap;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Domain.Shared.Security;

namespace AdStorage.AdRepository;

public partial class AdUsersRepository : IUsersRepository, IRolesRepository, IDisposable
{
    /// <summary>
    /// Group id that CreateAsync resolves from configuration.RootGroup, or null when no root group
    /// is configured. GetTreeItemAsync uses it when no group is given, and GetUsersByNameAsync uses
    /// it to scope name searches.
    /// </summary>
    private readonly UserGroupId? _rootGroupId;

    #region IUsersRepository

    /// <summary>
    /// Yields the ids of every analytics server the role has an entry for. If the permissions could
    /// not be loaded it yields null, and the reporter has already been told why; a loaded role with
    /// no servers yields an empty array.
    /// </summary>
    public async Task<IReadOnlyList<AnalyticsServerId>> TryGetAnalyticsServersAsync(
        RoleId roleId, IRoleOperationReporter reporter, CancellationToken cancellationToken)
    {
        var analyticsServerPermissions = await TryGetAnalyticsServersPermissionsInternalAsync(
            roleId, reporter, cancellationToken);

        return analyticsServerPermissions?.ServerPermissions.Select(r => r.Id).ToArray();
    }

    /// <summary>
    /// A load failure returns null without a ServerNotFound report. ServerNotFound is reported only
    /// when the role loaded but has no entry for serverId.
    /// </summary>
    public async Task<AnalyticsServerPermissions?> TryGetServerPermissionsAsync(
        RoleId roleId, AnalyticsServerId serverId, IServerPermissionsOperationReporter reporter, CancellationToken cancellationToken)
    {
        var analyticsServerPermissions = await TryGetAnalyticsServersPermissionsInternalAsync(
            roleId, reporter, cancellationToken);
        if (analyticsServerPermissions is null)
            return null;

        var permissions = analyticsServerPermissions.ServerPermissions.FirstOrDefault(r => r.Id == serverId);
        if (permissions is null)
        {
            reporter.ServerNotFound();
            return null;
        }

        return permissions.Permissions;
    }

    /// <summary>
    /// Read-modify-write over the role's whole server list. getNewPermissions gets the current
    /// value for serverId, or null when there is none, and its result replaces that entry. The full
    /// list is then written back in one LDAP call.
    /// </summary>
    public async Task<bool> TryAddOrUpdateServerPermissionsAsync(RoleId roleId, AnalyticsServerId serverId,
        Func<AnalyticsServerPermissions?, AnalyticsServerPermissions> getNewPermissions,
        IServerPermissionsOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        var analyticsServerPermissions = await TryGetAnalyticsServersPermissionsInternalAsync(
            roleId, reporter, cancellationToken);
        if (analyticsServerPermissions is null)
            return false;

        // Uses FirstOrDefault, so if the list somehow held several entries for this server, only
        // the first is shown to getNewPermissions.
        var current = analyticsServerPermissions.ServerPermissions.FirstOrDefault(p => p.Id == serverId)?.Permissions;
        var newPermissions = getNewPermissions(current);

        // Works on a copy. On a cache hit the loaded object is the cached instance, so editing it
        // in place would change the cache even if the LDAP write then failed.
        var serverPermissions = new List<AnalyticsServerPermissionsDTO>(analyticsServerPermissions.ServerPermissions);
        // Removing before adding leaves one entry per server id, and that entry moves to the end.
        // Example: [A, B] updated for B becomes [A, B'].
        serverPermissions.RemoveAll(p => p.Id == serverId);
        serverPermissions.Add(new AnalyticsServerPermissionsDTO(serverId, newPermissions));

        var result = LdapClient.TryModifyPermissions(roleId.InternalId, serverPermissions, reporter, cancellationToken);
        if (result)
        {
            // The cache entry is replaced only after a successful write. A failed write keeps the
            // previous list, and the next read still comes from the cache.
            AnalyticsServersPermissionsCache.Set(roleId, new RolePermissionsDTO<AnalyticsServerPermissionsDTO>(
                analyticsServerPermissions.RoleIdentity, serverPermissions));

            // The event fires after the cache is updated, so a handler that reads back through the
            // repository sees the new permissions.
            AnalyticsServerPermissionsChanged?.Invoke(analyticsServerPermissions.RoleIdentity, serverId, newPermissions);
        }

        return result;
    }

    /// <summary>
    /// Unlike an update, a delete of a server the role has no entry for is an error. It reports
    /// ServerNotFound, returns false and writes nothing.
    /// </summary>
    public async Task<bool> TryDeleteServerPermissionsAsync(RoleId roleId, AnalyticsServerId serverId, 
        IServerPermissionsOperationReporter reporter, CancellationToken cancellationToken)
    {
        var analyticsServerPermissions = await TryGetAnalyticsServersPermissionsInternalAsync(
            roleId, reporter, cancellationToken);

        if (analyticsServerPermissions is null)
            return false;
        if (analyticsServerPermissions.ServerPermissions.FirstOrDefault(p => p.Id == serverId) is null)
        {
            reporter.ServerNotFound();
            return false;
        }

        var serverPermissions = new List<AnalyticsServerPermissionsDTO>(analyticsServerPermissions.ServerPermissions);
        serverPermissions.RemoveAll(p => p.Id == serverId);

        var result = LdapClient.TryModifyPermissions(roleId.InternalId, serverPermissions, reporter, cancellationToken);

        if (result)
        {
            AnalyticsServersPermissionsCache.Set(roleId, new RolePermissionsDTO<AnalyticsServerPermissionsDTO>(
                analyticsServerPermissions.RoleIdentity, serverPermissions));

            // Handlers get AnalyticsServerPermissions.Empty as the new value, so they can treat a
            // removal as a change to no permissions.
            AnalyticsServerPermissionsChanged?.Invoke(analyticsServerPermissions.RoleIdentity, serverId, 
                AnalyticsServerPermissions.Empty);
        }

        return result;
    }

    /// <summary>
    /// Passes the analytics cache and the LDAP removal to the shared generic helper below, which
    /// removes the server from every role.
    /// </summary>
    public Task<IReadOnlyList<RoleId>> RemoveServerForAllRolesAsync(AnalyticsServerId serverId,
        IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        return RemoveServerForAllRolesAsync(serverId, 
            AnalyticsServersPermissionsCache,
            LdapClient.RemoveServerForAllRoles, reporter,
            cancellationToken);
    }

    /// <summary>
    /// Cache-first load of the role's analytics server list, through the shared
    /// TryGetPermissionsInternalAsync.
    /// </summary>
    private Task<RolePermissionsDTO<AnalyticsServerPermissionsDTO>?> TryGetAnalyticsServersPermissionsInternalAsync(
        RoleId roleId, IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        return TryGetPermissionsInternalAsync(roleId, AnalyticsServersPermissionsCache, 
            LdapClient.TryGetAnalyticsServersPermissionsAsync, reporter, cancellationToken);
    }

    #endregion IUsersRepository

    #region IRolesRepository

    /// <summary>
    /// Same contract as the analytics version: null when loading failed, otherwise the ids of the
    /// role's NVR server entries.
    /// </summary>
    public async Task<IReadOnlyList<NvrServerId>> TryGetNvrServersAsync(RoleId roleId, 
        IRoleOperationReporter reporter, CancellationToken cancellationToken)
    {
        var nvrServerPermissions = await TryGetNvrServersPermissionsInternalAsync(
            roleId, reporter, cancellationToken);

        return nvrServerPermissions?.ServerPermissions.Select(r => r.Id).ToArray();
    }

    public async Task<NvrServerPermissions?> TryGetServerPermissionsAsync(RoleId roleId, NvrServerId serverId,
        IServerPermissionsOperationReporter reporter, CancellationToken cancellationToken)
    {
        var nvrServerPermissions = await TryGetNvrServersPermissionsInternalAsync(
            roleId, reporter, cancellationToken);
        if (nvrServerPermissions is null)
            return null;

        var permissions = nvrServerPermissions.ServerPermissions.FirstOrDefault(r => r.Id == serverId);
        if (permissions is null)
        {
            reporter.ServerNotFound();
            return null;
        }

        // Stored NVR entries are DTOs. Convert turns them into the domain NvrServerPermissions
        // that callers get.
        return Convert(permissions);
    }

    public async Task<bool> TryAddOrUpdateServerPermissionsAsync(RoleId roleId, NvrServerId serverId, 
        Func<NvrServerPermissions?, NvrServerPermissions> getNewPermissions,
        IServerPermissionsOperationReporter reporter, CancellationToken cancellationToken)
    {
        var nvrServerPermissions = await TryGetNvrServersPermissionsInternalAsync(
            roleId, reporter, cancellationToken);
        if (nvrServerPermissions is null)
            return false;

        // Passes the current entry to getNewPermissions in domain form, or null when the role has
        // no entry for this server.
        var current = nvrServerPermissions.ServerPermissions.FirstOrDefault(p => p.Id == serverId) is {} permissions 
            ? Convert(permissions) : null;
        var newPermissions = getNewPermissions(current);

        var serverPermissions = new List<NvrServerPermissionsDTO>(nvrServerPermissions.ServerPermissions);
        serverPermissions.RemoveAll(p => p.Id == serverId);
        // CanCreateOrders is stored as a byte: 1 for true, 0 for false.
        serverPermissions.Add(new NvrServerPermissionsDTO(serverId, newPermissions.Role,
            newPermissions.CanCreateOrders ? (byte)1 : (byte)0));

        var result = LdapClient.TryModifyPermissions(roleId.InternalId, serverPermissions, reporter, cancellationToken);
        if (result)
        {
            NvrServersPermissionsCache.Set(roleId, new RolePermissionsDTO<NvrServerPermissionsDTO>(
                nvrServerPermissions.RoleIdentity, serverPermissions));

            NvrServerPermissionsChanged?.Invoke(nvrServerPermissions.RoleIdentity, serverId, newPermissions);
        }

        return result;
    }

    public async Task<bool> TryDeleteServerPermissionsAsync(RoleId roleId, NvrServerId serverId, 
        IServerPermissionsOperationReporter reporter, CancellationToken cancellationToken)
    {
        var nvrServerPermissions = await TryGetNvrServersPermissionsInternalAsync(
            roleId, reporter, cancellationToken);

        if (nvrServerPermissions is null)
            return false;
        if (nvrServerPermissions.ServerPermissions.FirstOrDefault(p => p.Id == serverId) is null)
        {
            reporter.ServerNotFound();
            return false;
        }

        var serverPermissions = new List<NvrServerPermissionsDTO>(nvrServerPermissions.ServerPermissions);
        serverPermissions.RemoveAll(p => p.Id == serverId);

        var result = LdapClient.TryModifyPermissions(roleId.InternalId, serverPermissions, reporter, cancellationToken);

        if (result)
        {
            NvrServersPermissionsCache.Set(roleId, new RolePermissionsDTO<NvrServerPermissionsDTO>(
                nvrServerPermissions.RoleIdentity, serverPermissions));

            // Handlers are told the server now has Viewer role with no order creation, which
            // stands for "no entry" on this path.
            NvrServerPermissionsChanged?.Invoke(nvrServerPermissions.RoleIdentity, serverId,
                new NvrServerPermissions(NvrServerRole.Viewer, false));
        }

        return result;
    }

    public Task<IReadOnlyList<RoleId>> RemoveServerForAllRolesAsync(
        NvrServerId serverId, IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        return RemoveServerForAllRolesAsync(serverId, 
            NvrServersPermissionsCache,
            LdapClient.RemoveServerForAllRoles, reporter,
            cancellationToken);
    }

    private Task<RolePermissionsDTO<NvrServerPermissionsDTO>?> TryGetNvrServersPermissionsInternalAsync(
        RoleId roleId, IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        return TryGetPermissionsInternalAsync(roleId, NvrServersPermissionsCache,
            LdapClient.TryGetNvrServersPermissionsAsync, reporter, cancellationToken);
    }

    /// <summary>
    /// Any nonzero stored byte reads as true. Example: a stored value of 2 gives CanCreateOrders
    /// true.
    /// </summary>
    private static NvrServerPermissions Convert(NvrServerPermissionsDTO serverPermissionDto)
    {
        return new NvrServerPermissions(serverPermissionDto.Role, serverPermissionDto.CanCreateOrders > 0);
    }

    #endregion IRolesRepository

    #region IRolesRepository

    /// <summary>
    /// Video server counterpart of the analytics and NVR readers, using the video permissions
    /// cache.
    /// </summary>
    public async Task<IReadOnlyList<VideoServerId>> TryGetVideoServersAsync(RoleId roleId, 
        IRoleOperationReporter reporter, CancellationToken cancellationToken)
    {
        var videoServerPermissions = await TryGetVideoServersPermissionsInternalAsync(
            roleId, reporter, cancellationToken);

        return videoServerPermissions?.ServerPermissions.Select(r => r.Id).ToArray();
    }

    public async Task<ServerPermissions?> TryGetServerPermissionsAsync(RoleId roleId, 
        VideoServerId serverId,
        IServerPermissionsOperationReporter reporter, 
        CancellationToken cancellationToken)
    {
        var videoServerPermissions = await TryGetVideoServersPermissionsInternalAsync(
            roleId, reporter, cancellationToken);
        if (videoServerPermissions is null)
            return null;

        var permissions = videoServerPermissions.ServerPermissions.FirstOrDefault(r => r.Id == serverId);
        if (permissions is null)
        {
            reporter.ServerNotFound();
            return null;
        }

        // Convert on the DTO builds the domain ServerPermissions.
        // VideoServerPermissionsDTO.Convert in the update path goes the other way.
        return permissions.Convert();
    }

    public async Task<bool> TryAddOrUpdateServerPermissionsAsync(RoleId roleId, 
        VideoServerId serverId,
        Func<IServerPermissions?, ServerPermissions> getNewPermissions,
        IServerPermissionsOperationReporter reporter, 
        CancellationToken cancellationToken)
    {
        var videoServerPermissions = await TryGetVideoServersPermissionsInternalAsync(
            roleId, reporter, cancellationToken);
        if (videoServerPermissions is null)
            return false;

        // Passes the current entry to getNewPermissions through the IServerPermissions interface,
        // or null when the role has no entry for this server.
        var current = videoServerPermissions.ServerPermissions.FirstOrDefault(p => p.Id == serverId)?.Convert();
        var newPermissions = getNewPermissions(current);

        var serverPermissions = new List<VideoServerPermissionsDTO>(
            videoServerPermissions.ServerPermissions);
        serverPermissions.RemoveAll(p => p.Id == serverId);
        // The new permissions are turned back into a DTO tagged with serverId before the list is
        // written.
        serverPermissions.Add(VideoServerPermissionsDTO.Convert(newPermissions, serverId));

        var result = LdapClient.TryModifyPermissions(roleId.InternalId, serverPermissions, reporter, cancellationToken);
        if (result)
        {
            VideoServersPermissionsCache.Set(roleId, new RolePermissionsDTO<VideoServerPermissionsDTO>(
                videoServerPermissions.RoleIdentity, serverPermissions));

            VideoServerPermissionsChanged?.Invoke(videoServerPermissions.RoleIdentity, serverId, newPermissions);
        }

        return result;
    }

    public async Task<bool> TryDeleteServerPermissionsAsync(RoleId roleId, VideoServerId serverId, 
        IServerPermissionsOperationReporter reporter, CancellationToken cancellationToken)
    {
        var videoServerPermissions = await TryGetVideoServersPermissionsInternalAsync(
            roleId, reporter, cancellationToken);

        if (videoServerPermissions is null)
            return false;
        if (videoServerPermissions.ServerPermissions.FirstOrDefault(p => p.Id == serverId) is null)
        {
            reporter.ServerNotFound();
            return false;
        }

        var serverPermissions = new List<VideoServerPermissionsDTO>(
            videoServerPermissions.ServerPermissions);
        serverPermissions.RemoveAll(p => p.Id == serverId);

        var result = LdapClient.TryModifyPermissions(roleId.InternalId, serverPermissions, reporter, cancellationToken);

        if (result)
        {
            VideoServersPermissionsCache.Set(roleId, new RolePermissionsDTO<VideoServerPermissionsDTO>(
                videoServerPermissions.RoleIdentity, serverPermissions));

            // The value for a removed video server has empty general permissions, no channel
            // permissions, AccessLevel.ZeroLevel and 0u for the last field.
            VideoServerPermissionsChanged?.Invoke(videoServerPermissions.RoleIdentity, serverId, 
                new ServerPermissions(Permissions.Empty, Permissions.Empty, Array.Empty<ChannelPermissions>(),
                    AccessLevel.ZeroLevel, 0u));
        }

        return result;
    }

    public Task<IReadOnlyList<RoleId>> RemoveServerForAllRolesAsync(VideoServerId serverId,
        IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        return RemoveServerForAllRolesAsync(serverId, 
            VideoServersPermissionsCache,
            LdapClient.RemoveServerForAllRoles, reporter,
            cancellationToken);
    }

    private Task<RolePermissionsDTO<VideoServerPermissionsDTO>?> TryGetVideoServersPermissionsInternalAsync(
        RoleId roleId, IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        return TryGetPermissionsInternalAsync(roleId, VideoServersPermissionsCache, 
            LdapClient.TryGetVideoServersPermissionsAsync, reporter, cancellationToken);
    }

    #endregion IRolesRepository


    /// <summary>
    /// UserRemoved is raised by CheckConnectedUserStillExist and RoleRemoved by
    /// CheckRolesStillExist when the directory no longer returns the object.
    /// </summary>
    public event Action<UserIdentity>? UserRemoved;
    public event Action<RoleIdentity>? RoleRemoved;

    #region IUsersRepository

    /// <summary>
    /// Raised only after a successful LDAP write, with the role identity, the server id and the new
    /// permissions.
    /// </summary>
    public event VideoServerPermissionsChangedHandler? VideoServerPermissionsChanged;
    public event AnalyticsServerPermissionsChangedHandler? AnalyticsServerPermissionsChanged;
    public event NvrServerPermissionsChangedHandler? NvrServerPermissionsChanged;

    #endregion IUsersRepository

    #region IRolesRepository

    /// <summary>
    /// Both interfaces advertise read-only capability, which matches the many operations below that
    /// only report NotImplemented.
    /// </summary>
    UserRepositoryCapabilities IUsersRepository.Capabilities { get; } = UserRepositoryCapabilities.Read;

    RolesRepositoryCapabilities IRolesRepository.Capabilities { get; } = RolesRepositoryCapabilities.Read;


    /// <summary>
    /// The accessors ignore subscribers, so handlers attached here are dropped and never called.
    /// </summary>
    public event Action<RoleGraphEntry>? RoleRelationsChanged
    {
        add { }
        remove { }
    }

    /// <summary>
    /// Raised by TryUpdateRolePropertiesAsync. The user events below are raised by
    /// TryUpdateUserAsync.
    /// </summary>
    public event Action<RoleDescription>? RolePropertiesChanged;
    public event Action<RoleLocalSecurity>? RoleLocalSecurityChanged;

    public event Action<UserDescription>? UserPropertiesChanged;
    public event Action<UserLocalSecurity>? UserLocalSecurityChanged;

    #endregion IRolesRepository

    /// <summary>
    /// Raised at the end of UpdateCacheAsync, once every cache has been reset.
    /// </summary>
    public event Action? CacheUpdated;


    private DomainConfiguration Configuration { get; }
    private LDAPAttributesNames LDAPAttributesNames { get; }

    /// <summary>
    /// Long-lived directory client built from the service configuration. TryAuthenticateAsync
    /// builds its own short-lived client with the user's credentials instead.
    /// </summary>
    private UserPermissionsReaderWriter LdapClient { get; }

    private ILdapLogger Logger { get; }

    #region IUsersRepository

    /// <summary>
    /// Each permissions cache is keyed by RoleId and holds the role's whole server list for one
    /// server kind.
    /// </summary>
    private VideoServersPermissionsCache VideoServersPermissionsCache { get; }
    private AnalyticsServersPermissionsCache AnalyticsServersPermissionsCache { get; }

    #endregion IUsersRepository

    #region IRolesRepository

    private NvrServersPermissionsCache NvrServersPermissionsCache { get; }

    #endregion IRolesRepository

    private RolesCache RolesCache { get; }
    private UsersCache UsersCache { get; }

    /// <summary>
    /// Releases the directory client and all five caches owned by this repository.
    /// </summary>
    public void Dispose()
    {
        LdapClient.Dispose();
        VideoServersPermissionsCache.Dispose();
        AnalyticsServersPermissionsCache.Dispose();
        NvrServersPermissionsCache.Dispose();
        RolesCache.Dispose();
        UsersCache.Dispose();
    }

    /// <summary>
    /// Builds the directory client, then resolves the configured root group name to an id. When
    /// RootGroup is null or empty no lookup is made and the id stays null. Exceptions from that
    /// lookup are not caught here and reach the caller of CreateAsync.
    /// </summary>
    public static async Task<AdUsersRepository> CreateAsync(DomainConfiguration configuration,
        LDAPAttributesNames ldapAttributesNames, TimeSpan cacheRefreshPeriod, IUserGroupOperationReporter reporter,
        ILdapLogger ldapLogger, CancellationToken cancellationToken = default)
    {
        UserGroupId? rootGroupId = null;
        var ldapClient = UserPermissionsReaderWriter.Create(configuration, ldapAttributesNames, ldapLogger);
        if (!string.IsNullOrEmpty(configuration.RootGroup))
        {
            rootGroupId = await ldapClient.GetGroupIdByNameAsync(configuration.RootGroup, reporter,
                cancellationToken);
        }

        return new AdUsersRepository(ldapClient, rootGroupId, configuration, ldapAttributesNames,
            cacheRefreshPeriod, ldapLogger);
    }

    public async Task<UserTreeNode> GetTreeItemAsync(UserGroupId? groupId, IUserGroupOperationReporter reporter, CancellationToken cancellationToken)
    {
        // A null groupId means the root group. When no root group is configured it stays null and
        // is passed that way to both the cache and the directory.
        groupId ??= _rootGroupId;
        if (UsersCache.TryGetTreeItem(groupId, out var treeItem))
        {
            return treeItem;
        }

        try
        {
            treeItem = await LdapClient.TryGetUsersAsync(null, groupId, reporter, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            reporter.OperationCanceled();
        }
        catch (Exception ex)
        {
            reporter.UnknownError(ex);
        }
    
        if (treeItem != null)
        {
            UsersCache.Set(treeItem);
        }
    
        // Callers never get null from here. A failed lookup returns UserTreeNode.Empty, which is
        // not cached, so the next call asks the directory again.
        return treeItem ?? UserTreeNode.Empty;
    }

    /// <summary>
    /// Looks the user up by login, cache first. A user found in the directory is cached so later
    /// calls by name or id can use the cache.
    /// </summary>
    public async Task<UserDescription?> TryGetUserByNameAsync(UserName login, IUserOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        if (UsersCache.TryGetUserByName(login, out UserDescription? userDescription))
        {
            return userDescription;
        }

        try
        {
            userDescription = await LdapClient.TryGetUserByNameAsync(login, reporter, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            reporter.OperationCanceled();
        }
        catch (Exception ex)
        {
            reporter.UnknownError(ex);
        }

        if (userDescription != null)
        {
            UsersCache.Set(userDescription);
        }

        return userDescription;
    }

    /// <summary>
    /// A cache hit takes the identity from the cached full description. The directory path fetches
    /// the identity only and adds nothing to the cache.
    /// </summary>
    public async Task<UserIdentity?> TryGetUserIdentityByIdAsync(UserId userId, IUserOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        if (UsersCache.TryGetUserById(userId, out UserDescription? user))
        {
            return user.UserIdentity;
        }

        try
        {
            return await LdapClient.TryGetUserIdentityById(userId, reporter, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            reporter.OperationCanceled();
        }
        catch (Exception ex)
        {
            reporter.UnknownError(ex);
        }

        return null;
    }

    /// <summary>
    /// Same cache-first pattern as the lookup by name. On failure the reporter is told and null is
    /// returned.
    /// </summary>
    public async Task<UserDescription?> TryGetUserByIdAsync(UserId userId, IUserOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        if (UsersCache.TryGetUserById(userId, out UserDescription? userDescription))
        {
            return userDescription;
        }

        try
        {
            userDescription = await LdapClient.TryGetUserByIdAsync(userId, reporter, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            reporter.OperationCanceled();
        }
        catch (Exception ex)
        {
            reporter.UnknownError(ex);
        }

        if (userDescription != null)
        {
            UsersCache.Set(userDescription);
        }

        return userDescription;
    }

    /// <summary>
    /// The id may belong to a user or a role, so lookups run in this order: user cache, role cache,
    /// directory user, directory role. The first hit wins and is cached where it came from.
    /// Exceptions are not caught here; TryUpdateInternal catches them.
    /// </summary>
    private async Task<SubjectProperties?> TryGetSubjectPropertiesAsync(Guid id, IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        if (UsersCache.TryGetUserById(new UserId(id), out var userDescription))
        {
            return userDescription.Properties;
        }

        if (RolesCache.TryGetRoleById(new RoleId(id), out var roleDescription))
        {
            return roleDescription.Properties;
        }

        // Wrapping the reporter hides not-found reports. A miss on the user lookup is expected
        // when the id belongs to a role, and a miss on both only shows up as a null result.
        var reporterWrapper = new ReporterWithoutReactionOnNotFound(reporter);
        userDescription = await LdapClient.TryGetUserByIdAsync(new UserId(id), reporterWrapper, cancellationToken);
        if (userDescription != null)
        {
            UsersCache.Set(userDescription);
            return userDescription.Properties;
        }

        roleDescription = await LdapClient.GetRoleByIdAsync(new RoleId(id), reporterWrapper, cancellationToken);
        if (roleDescription != null)
        {
            RolesCache.SetDescription(new RoleId(id), roleDescription);
            return roleDescription.Properties;
        }

        return null;
    }

    public Task<UserDescription?> TryAddUserAsync(UserName name, string password, UserGroupId? groupId,
        string? profileName, ICreateOrUpdateUserReporter reporter, CancellationToken cancellationToken)
    {
        reporter.NotImplemented();
        return Task.FromResult<UserDescription?>(null);
    }

    /// <summary>
    /// The directory is written first. If that fails, false is returned with the cache and events
    /// untouched. If the user is not in the cache, they are loaded from the directory, which also
    /// caches them. True is returned even when no description can be loaded for the events.
    /// </summary>
    public async Task<bool> TryUpdateUserAsync(UserId userId,
        UserPropertiesUpdateRequest userProperties,
        ICreateOrUpdateUserReporter reporter, CancellationToken cancellationToken)
    {
        if (!await TryUpdateInternal(userId.InternalId, userProperties.Properties, reporter, cancellationToken))
        {
            return false;
        }

        if (!UsersCache.TryUpdateUserProperties(userId, userProperties, out var userDescription))
        {
            userDescription = await TryGetUserByIdAsync(userId, reporter, cancellationToken);
        }

        // Events fire only when Properties is set. Login, ProfileName or UseAuthServer raise
        // UserPropertiesChanged, and LocalSecurity raises UserLocalSecurityChanged, possibly both.
        if (userDescription != null && userProperties.Properties != null)
        {
            if ((userProperties.Login != null) || 
                (userProperties.Properties.ProfileName != null) ||
                userProperties.Properties.UseAuthServer.HasValue)
            {
                UserPropertiesChanged?.Invoke(userDescription);
            }

            if (userProperties.Properties.LocalSecurity != null)
            {
                UserLocalSecurityChanged?.Invoke(new UserLocalSecurity(userDescription.UserIdentity, userDescription.Properties.LocalSecurity));
            }
        }

        return true;
    }

    /// <summary>
    /// Applies each requested change, for a user or a role id, as its own LDAP modification. With
    /// null properties nothing is written and true is returned.
    /// </summary>
    private async Task<bool> TryUpdateInternal(Guid id, SubjectPropertiesUpdateRequest properties, IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        var result = true;

        if (properties?.ProfileName != null)
        {
            result = LdapClient.TryModifyObjectProfile(id, properties.ProfileName, reporter, cancellationToken);
        }

        if (properties?.UseAuthServer.HasValue == true)
        {
            // The single & is deliberate: it does not short-circuit, so UseAuthServer is still
            // written when the profile write failed. Example: profile false and auth-server true
            // give false, but the auth-server change stays in the directory.
            result = result & LdapClient.TryModifyObjectUseAuthServer(id, properties.UseAuthServer.Value,
                reporter, cancellationToken);
        }

        if (properties?.LocalSecurity != null)
        {
            // The current local security is read first so the requested values can be merged into
            // it, rather than written over the stored set.
            SubjectProperties? objectAttributes = null;
            try
            {
                objectAttributes = await TryGetSubjectPropertiesAsync(id, reporter, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                reporter.OperationCanceled();
            }
            catch (Exception ex)
            {
                reporter.UnknownError(ex);
            }

            // Here && does short-circuit. If the current properties could not be read, no
            // local-security write is tried and the whole result is false.
            result = result & 
                     ((objectAttributes != null) && LdapClient.TryModifyObjectLocalSecurity(id,
                         SubjectPropertiesHelper.With(objectAttributes.LocalSecurity,
                             properties.LocalSecurity), reporter, cancellationToken));
        }

        return result;
    }

    /// <summary>
    /// User deletion is not supported. The reporter is told NotImplemented and false is returned.
    /// </summary>
    public Task<bool> TryDeleteUserAsync(UserId userId, IUserOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        reporter.NotImplemented();
        return Task.FromResult(false);
    }

    /// <summary>
    /// Checks the password by building a separate client bound with the user's own credentials and
    /// looking the user up through it. A domain in the login wins over the configured one; the
    /// address, port, root DN and root group always come from the service configuration.
    /// </summary>
    public async Task<UserIdentity?> TryAuthenticateAsync(UserName login, string password,
        IUserLoginReporter reporter, CancellationToken cancellationToken)
    {
        var domain = !string.IsNullOrEmpty(login.Domain) ? login.Domain : Configuration.Domain;
        var configuration = DomainConfiguration.Create(Configuration.Address, Configuration.Port, 
            login.Name, password, domain, Configuration.RootDistinguishedName, Configuration.RootGroup);

        try
        {
            // The using declaration disposes this temporary client whether the lookup returns or
            // throws.
            using var ldapClient = UserPermissionsReaderWriter.Create(configuration, LDAPAttributesNames, Logger);
            return (await ldapClient.TryGetUserByNameAsync(login, reporter, cancellationToken))?.UserIdentity;
        }
        catch (OperationCanceledException)
        {
            reporter.OperationCanceled();
        }
        catch (LdapException lex) when (lex.ResultCode == LdapException.InvalidCredentials)
        {
            reporter.InvalidPassword();
        }
        catch (Exception ex)
        {
            reporter.UnknownError(ex);
        }

        return null;
    }

    /// <summary>
    /// The task is returned without being awaited. The handlers below therefore see only exceptions
    /// thrown before it is returned; a later fault reaches whoever awaits the task.
    /// </summary>
    public Task<IEnumerable<TreeItem<Entity>>> GetUsersByNameAsync(string filter, IUserGroupOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        try
        {
            return LdapClient.GetUsersByNameAsync(filter, _rootGroupId, reporter, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            reporter.OperationCanceled();
        }
        catch (Exception ex)
        {
            reporter.UnknownError(ex);
        }

        return Task.FromResult(Enumerable.Empty<TreeItem<Entity>>());
    }

    /// <summary>
    /// Resets happen synchronously, so every read after this call goes back to the directory.
    /// CacheUpdated fires after all five caches are cleared.
    /// </summary>
    public Task UpdateCacheAsync(CancellationToken cancellationToken)
    {
        #region IUsersRepository

        VideoServersPermissionsCache.Reset();
        AnalyticsServersPermissionsCache.Reset();

        #endregion IUsersRepository

        #region IRolesRepository

        NvrServersPermissionsCache.Reset();

        #endregion IRolesRepository

        RolesCache.Reset();
        UsersCache.Reset();
        CacheUpdated?.Invoke();
        
        return Task.CompletedTask;
    }

    /// <summary>
    /// User groups are read-only here. Adding, updating and deleting all report NotImplemented and
    /// return null or false.
    /// </summary>
    public Task<UserGroupDescription?> TryAddUserGroupAsync(string name, UserGroupId? parentGroupId,
        ICreateOrUpdateUserGroupReporter reporter, CancellationToken cancellationToken)
    {
        reporter.NotImplemented();
        return Task.FromResult<UserGroupDescription?>(null);
    }

    public Task<bool> TryUpdateUserGroupAsync(UserGroupId groupId, UserGroupProperties properties,
        ICreateOrUpdateUserGroupReporter reporter, CancellationToken cancellationToken)
    {
        reporter.NotImplemented();
        return Task.FromResult(false);
    }

    public Task<bool> TryDeleteUserGroupAsync(UserGroupId groupId, IDeleteUserGroupReporter reporter,
        CancellationToken cancellationToken)
    {
        reporter.NotImplemented();
        return Task.FromResult(false);
    }

    /// <summary>
    /// Adding roles and changing role relations are not supported. The reporter is told
    /// NotImplemented.
    /// </summary>
    public Task<RoleIdentity?> TryAddRoleAsync(string name, ICreateOrUpdateRoleReporter reporter,
        CancellationToken cancellationToken)
    {
        reporter.NotImplemented();
        return Task.FromResult<RoleIdentity?>(null);
    }

    public Task<bool> TryUpdateRoleRelationsAsync(RoleId roleId, RoleRelations relations,
        IRoleOperationReporter reporter, CancellationToken cancellationToken)
    {
        reporter.NotImplemented();
        return Task.FromResult(false);
    }

    /// <summary>
    /// Writes the directory first through TryUpdateInternal, then updates the cached role. The
    /// cache sets the two ref flags to say which parts actually changed.
    /// </summary>
    public async Task<bool> TryUpdateRolePropertiesAsync(RoleId roleId,
        RolePropertiesUpdateRequest properties,
        ICreateOrUpdateRoleReporter reporter, CancellationToken cancellationToken)
    {
        if (!await TryUpdateInternal(roleId.InternalId, properties.Properties, reporter, cancellationToken))
        {
            return false;
        }

        bool localSecurityChanged = false;
        bool propertiesChanged = false;
        if (!RolesCache.TryUpdateRoleProperties(roleId, properties, ref localSecurityChanged, ref propertiesChanged, 
                out var role))
        {
            // A role missing from the cache cannot be compared, so both flags are forced on and
            // the role is loaded from the directory, which also caches it.
            propertiesChanged = true;
            localSecurityChanged = true;
            role = await TryGetRoleAsync(roleId, reporter, cancellationToken);
        }

        if (role != null)
        {
            if (localSecurityChanged)
            {
                RoleLocalSecurityChanged?.Invoke(new RoleLocalSecurity(role.Identity, role.Properties.LocalSecurity));
            }

            if (propertiesChanged)
            {
                RolePropertiesChanged?.Invoke(role);
            }
        }

        return true;
    }

    public Task<bool> TryDeleteRoleAsync(RoleId roleId, IRoleOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        reporter.NotImplemented();
        return Task.FromResult(false);
    }

    /// <summary>
    /// The whole role list is cached as one entry and filtered on every call. Example: filter "adm"
    /// matches "Administrators" by case-insensitive substring. A null or empty filter returns the
    /// cached list itself.
    /// </summary>
    public async Task<IReadOnlyList<RoleDescription>> GetRolesAsync(string filter, IRolesOperationReporter reporter, 
        CancellationToken cancellationToken)
    {
        if (!RolesCache.TryGet(out IReadOnlyList<RoleDescription>? roles))
        {
            try
            {
                var result = await LdapClient.GetRolesAsync(null, reporter, cancellationToken);
                roles = result;
                RolesCache.Set(roles);
            }
            catch (OperationCanceledException)
            {
                reporter.OperationCanceled();
            }
            catch (Exception ex)
            {
                reporter.UnknownError(ex);
            }
        }

        // A failed load is not cached, and callers get an empty array instead of null.
        if (roles == null)
            return Array.Empty<RoleDescription>();

        return !string.IsNullOrEmpty(filter) ? roles.Where(r => 
                r.Identity.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList() : roles;
    }

    /// <summary>
    /// Cache-first role lookup. A role found in the directory is stored with SetDescription for
    /// later calls.
    /// </summary>
    public async Task<RoleDescription?> TryGetRoleAsync(RoleId roleId, IRoleOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        if (RolesCache.TryGetRoleById(roleId, out var role))
        {
            return role;
        }

        try
        {
            role = await LdapClient.GetRoleByIdAsync(roleId, reporter, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            reporter.OperationCanceled();
        }
        catch (Exception ex)
        {
            reporter.UnknownError(ex);
        }

        if (role != null)
        {
            RolesCache.SetDescription(roleId, role);
        }

        return role;
    }

    /// <summary>
    /// Resolves each id from the cache or else the directory. The result holds only roles that were
    /// found. TryAdd makes duplicate ids in the input harmless.
    /// </summary>
    public async Task<IDictionary<RoleId, string>?> TryGetRolesNamesAsync(
        IReadOnlyList<RoleId> rolesIds, IRolesOperationReporter reporter, CancellationToken cancellationToken)
    {
        var result = new Dictionary<RoleId, string>();
        foreach (var roleId in rolesIds)
        {
            if (RolesCache.TryGetRoleById(roleId, out var role))
            {
                result.TryAdd(roleId, role.Identity.Name);
                continue;
            }

            // The wrapper tags reports from this lookup with the role id, so each failure can be
            // told apart in a batch.
            var reporterWrapper = new RoleOperationReporterWrapper(roleId, reporter);
            role = await TryGetRoleAsync(roleId, reporterWrapper, cancellationToken);
            if (role != null)
            {
                RolesCache.SetDescription(roleId, role);
                result.TryAdd(roleId, role.Identity.Name);
            }
            else
            {
                // A role that could not be loaded is left out of the result and reported by id.
                reporter.RoleNotFound(roleId);
            }
        }

        return result;
    }

    /// <summary>
    /// Cache-first load of the role's graph entry, stored separately from its plain description.
    /// </summary>
    public async Task<RoleGraphEntry?> TryGetRoleFullInfoAsync(RoleId roleId, IRoleOperationReporter reporter, CancellationToken cancellationToken)
    {
        if (RolesCache.TryGetFullInfo(roleId, out var fullInfo))
        {
            return fullInfo;
        }

        try
        {
            fullInfo = await LdapClient.GetRoleFullInfoAsync(roleId, reporter, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            reporter.OperationCanceled();
        }
        catch (Exception ex)
        {
            reporter.UnknownError(ex);
        }

        if (fullInfo != null)
        {
            RolesCache.SetFullInfo(roleId, fullInfo);
        }

        return fullInfo;
    }

    /// <summary>
    /// Cache-first load of the roles the user holds directly, cached per user.
    /// </summary>
    public async Task<IReadOnlyList<RoleDescription>?> TryGetDirectRolesForUserAsync(
        UserId userId, IUserOperationReporter reporter, CancellationToken cancellationToken)
    {
        if (RolesCache.TryGetDirectRoles(userId, out var roles))
        {
            return roles;
        }

        try
        {
            roles = await LdapClient.TryGetDirectRolesForUserAsync(userId, reporter, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            reporter.OperationCanceled();
        }
        catch (Exception ex)
        {
            reporter.UnknownError(ex);
        }

        if (roles != null)
        {
            RolesCache.SetUserRoles(userId, roles);
        }

        return roles;
    }

    /// <summary>
    /// Asks the directory directly and skips the cache, because the cache may still hold users that
    /// have since been deleted. Not-found reports are hidden. Each user the lookup does not return
    /// raises UserRemoved, with the cached name if there is one or UserName.Empty otherwise.
    /// </summary>
    public async Task CheckConnectedUserStillExist(IReadOnlyList<UserId> connectedUsers, IUsersOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        var reporterWrapper = new ReporterWithoutReactionOnNotFound(reporter);
        foreach (var userId in connectedUsers)
        {
            var userDescription = await LdapClient.TryGetUserByIdAsync(userId, reporterWrapper, cancellationToken, true);
            if (userDescription is null)
            {
                var userName = UsersCache.TryGetUserById(userId, out var user) ? user.UserIdentity.UserName : UserName.Empty;
                UserRemoved?.Invoke(new UserIdentity(userId, userName));
            }
        }
    }

    /// <summary>
    /// Asks the directory directly for each role and raises RoleRemoved for every role it no longer
    /// returns. Exceptions are not caught here.
    /// </summary>
    public async Task CheckRolesStillExist(IReadOnlyList<RoleIdentity> roles, IRolesOperationReporter reporter, 
        CancellationToken cancellationToken)
    {
        foreach (var role in roles)
        {
            var roleReporter = new RoleOperationReporterWrapper(role.Id, reporter);
            var roleDto = await LdapClient.GetRoleByIdAsync(role.Id, roleReporter, cancellationToken);
            if (roleDto is null)
            {
                RoleRemoved?.Invoke(role);
            }
        }
    }

    /// <summary>
    /// Raises RoleRemoved without a directory check, so tests can drive subscribers.
    /// </summary>
    internal void Tests_PerformRoleRemoved(RoleIdentity role)
    {
        RoleRemoved?.Invoke(role);
    }

    public Task<bool> TryMoveUserToGroupAsync(UserId userId, UserGroupId? groupId, IMoveUserToGroupReporter reporter,
        CancellationToken cancellationToken)
    {
        reporter.NotImplemented();
        return Task.FromResult(false);
    }

    /// <summary>
    /// The directory operation returns the ids of the roles it changed, and only those roles' cache
    /// entries drop the server. If it throws, the reporter is told, the cache is left as it was and
    /// an empty list is returned.
    /// </summary>
    private async Task<IReadOnlyList<RoleId>> RemoveServerForAllRolesAsync<TId, TRolePermissionsDTO>(
        TId serverId,
        PermissionsCache<TId, TRolePermissionsDTO> cache,
        Func<TId, IRepositoryReporter, CancellationToken, Task<IReadOnlyList<RoleId>>> removeServerForAllRoles,
        IRepositoryReporter reporter, CancellationToken cancellationToken) where TId : IServerId
    {
        try
        {
            var affectedRolesIds = await removeServerForAllRoles(serverId, reporter, cancellationToken);
            cache.RemoveServerForAllRoles(affectedRolesIds, serverId);

            return affectedRolesIds;
        }
        catch (OperationCanceledException)
        {
            reporter.OperationCanceled();
        }
        catch (Exception ex)
        {
            reporter.UnknownError(ex);
        }

        return Array.Empty<RoleId>();
    }

    /// <summary>
    /// Shared cache-first loader for the three permission kinds. Only non-null results are cached,
    /// so after a failure or a missing role the next call queries the directory again.
    /// </summary>
    private async Task<RolePermissionsDTO<TPermissionsDTO>?> TryGetPermissionsInternalAsync<TId, TPermissionsDTO>(
        RoleId roleId, 
        PermissionsCache<TId, RolePermissionsDTO<TPermissionsDTO>> cache,
        Func<RoleId, IRepositoryReporter, CancellationToken, Task<RolePermissionsDTO<TPermissionsDTO>?>> tryGetPermissionsAsync,
        IRepositoryReporter reporter, CancellationToken cancellationToken) 
        where TId : IServerId where TPermissionsDTO: IServerPermissionsDTO
    {
        if (cache.TryGet(roleId, out var rolePermissions))
        {
            return rolePermissions;
        }

        RolePermissionsDTO<TPermissionsDTO>? result = null;
        try
        {
            result = await tryGetPermissionsAsync(roleId, reporter, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            reporter.OperationCanceled();
        }
        catch (Exception ex)
        {
            reporter.UnknownError(ex);
        }

        if (result is not null)
        {
            cache.Set(roleId, result);
        }

        return result;
    }

    /// <summary>
    /// Forwards reports to the wrapped reporter except RoleNotFound and UserNotFound, which are
    /// dropped so that expected misses stay silent. Demo-mode, key-mode and encode-method notices
    /// are dropped as well.
    /// </summary>
    private sealed class ReporterWithoutReactionOnNotFound : IUserOperationReporter, IRoleOperationReporter
    {
        private IRepositoryReporter reporter;

        public ReporterWithoutReactionOnNotFound(IRepositoryReporter reporter)
        {
            this.reporter = reporter;
        }

        /// <summary>
        /// Does nothing, so the wrapped reporter stays owned and disposed by whoever passed it in.
        /// </summary>
        public void Dispose()
        {
        }

        public void ConnectionClosed(Exception? ex)
        {
            reporter.ConnectionClosed(ex);
        }

        public void InsufficientAccessRights(Exception ex)
        {
            reporter.InsufficientAccessRights(ex);
        }

        public void DatabaseIntegrityViolated(string message)
        {
            reporter.DatabaseIntegrityViolated(message);
        }

        public void NotImplemented([CallerMemberName] string operationDescription = "")
        {
            reporter.NotImplemented(operationDescription);
        }

        public void UnsupportedType(Type type)
        {
            reporter.UnsupportedType(type);
        }

        public void UnsupportedEnumValue(object value)
        {
            reporter.UnsupportedEnumValue(value);
        }

        public void UnknownError(Exception ex)
        {
            reporter.UnknownError(ex);
        }

        /// <summary>
        /// The message is sent on as a new Exception through UnknownError, not through a separate
        /// call.
        /// </summary>
        public void GuardantError(string error)
        {
            reporter.UnknownError(new Exception(error));
        }

        public void DemoModeDataDetected()
        {
        }

        public void KeyModeDataDetected()
        {
        }

        public void UnknownEncodeMethod(int methodCode)
        {
        }

        public void RoleNotFound()
        {
        }

        public void UserNotFound()
        {
        }

        /// <summary>
        /// Cancellation is still forwarded, so hiding not-found reports never hides a cancelled
        /// operation.
        /// </summary>
        public void OperationCanceled()
        {
            reporter.OperationCanceled();
        }
    }
}
