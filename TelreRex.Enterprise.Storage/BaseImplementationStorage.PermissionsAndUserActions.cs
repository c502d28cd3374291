/*
 * Stores role permissions for NVR and video servers and keeps the user-action journal. Each method
 * that touches the database opens its own context with GetContext and disposes it in a finally
 * block, so no context is shared between calls. The add-or-update methods load the role with its
 * permission rows and pass the current permissions, or null when there are none, to the caller's
 * delegate. They then write back the permissions the delegate returns, save, and raise a change
 * event only after the context is gone. Lookups report a missing role or server through the
 * reporter and return false or null instead of throwing. User actions are read through a filter
 * builder capped at 1000 rows, and outdated ones are deleted in batches of 1000 using the archive
 * depth set by UpdateSettings.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;

using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Storage.Entities;
using TelreRex.Enterprise.Storage.Entities.UserActions;

using NodaTime;

namespace TelreRex.Enterprise.Storage;

public abstract partial class BaseImplementationStorage :
    IStorage,
    IVideoServersConfigurationRepository,
    IServersConfigurationRepository<VideoServerId, VideoServerConfiguration, VideoServerIdentity>,
    IAnalyticsServersConfigurationRepository,
    IServersConfigurationRepository<AnalyticsServerId, AnalyticsServerConfiguration, AnalyticsServerIdentity>,
    IUsersRepository,
    IRolesRepository,
    IChannelsReservingConfigStorage,
    IChannelsReservingStateStorage,
    IChannelsReservingHistoryStorage,
    IUserActionsRepository,
    IUserActionsWriter,
    IEventsHandlingConfigStorage,
    IEventsHandlingHistoryStorage,
    IEventsHandlingHistoryWriter,
    INvrServersConfigurationRepository,
    IServersConfigurationRepository<NvrServerId, NvrServerConfiguration, NvrServerIdentity>
{
    /// <summary>
    /// Adds or replaces one role's permissions on an NVR server. There is no server-not-found
    /// outcome: when the role has no row for the server, the delegate receives null and a new row
    /// is inserted. The only false result is a missing role.
    /// </summary>
    public async Task<bool> TryAddOrUpdateServerPermissionsAsync(
        RoleId roleId,
        NvrServerId serverId,
        Func<NvrServerPermissions?, NvrServerPermissions> getNewPermissions,
        IServerPermissionsOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        DBContext updateContext = GetContext();
        RoleIdentity role;
        NvrServerPermissions permissions;
        try
        {
            // The query is tracked (no AsNoTracking), so edits to roleDto and its collection are
            // picked up by SaveChangesAsync. The Include fills the collection that the in-memory
            // search below runs over.
            RoleDTO? roleDto = await updateContext.Roles
                .Include(r => r.NvrServersPermissions)
                .FirstOrDefaultAsync(
                    r => r.Id == roleId.InternalId,
                    cancellationToken)
                .ConfigureAwait(false);

            if (roleDto is null)
            {
                reporter.RoleNotFound(roleId);
                return false;
            }

            NvrServerPermissionDTO? permissionDto =
                roleDto.NvrServersPermissions.FirstOrDefault(r => r.InternalId == serverId.InternalId);

            // Null tells the delegate that the role has no permissions on this server yet.
            NvrServerPermissions? currentPermissions = permissionDto is not null ? Convert(permissionDto) : null;

            // The delegate runs inside the try and before any save, so if it throws, nothing is
            // written and the context is still disposed.
            permissions = getNewPermissions(currentPermissions);

            if (permissionDto is null)
            {
                // Create receives roleDto, so the new row is tied to this role when it is added to
                // the tracked collection.
                NvrServerPermissionDTO newPermissionsDto = NvrServerPermissionDTO.Create(
                    serverId.InternalId,
                    permissions,
                    roleDto);

                roleDto.NvrServersPermissions.Add(newPermissionsDto);
            }
            else
            {
                // An existing row is updated in place, field by field, and keeps its identity.
                // InternalId is reassigned the same value it was matched on.
                permissionDto.InternalId = serverId.InternalId;
                permissionDto.RoleOnServer = permissions.Role;
                permissionDto.CanCreateOrders = permissions.CanCreateOrders;
            }

            await updateContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

            // The role name is captured while roleDto is still available, because the event is
            // raised after the context is disposed.
            role = new RoleIdentity(roleId, roleDto.Name);
        }
        finally
        {
            if (updateContext is not null)
                await updateContext.DisposeAsync();
        }

        // This runs only after a successful save. The early return for a missing role and any
        // exception from SaveChangesAsync both skip it, and handlers run with no open context.
        NvrServerPermissionsChanged?.Invoke(role, serverId, permissions);
        return true;
    }

    /// <summary>
    /// Removes a single role/server permission row. A missing role and a missing row are reported
    /// separately, and each gives false.
    /// </summary>
    public async Task<bool> TryDeleteServerPermissionsAsync(
        RoleId roleId,
        NvrServerId serverId,
        IServerPermissionsOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        DBContext deleteContext = GetContext();
        try
        {

            RoleDTO? roleDto = await deleteContext.Roles
                .Include(r => r.NvrServersPermissions)
                .FirstOrDefaultAsync(
                    r => r.Id == roleId.InternalId,
                    cancellationToken)
                .ConfigureAwait(false);

            if (roleDto is null)
            {
                reporter.RoleNotFound(roleId);
                return false;
            }

            NvrServerPermissionDTO? permissionDto =
                roleDto.NvrServersPermissions.FirstOrDefault(r => r.InternalId == serverId.InternalId);

            if (permissionDto is null)
            {
                reporter.ServerNotFound();
                return false;
            }

            // The row is removed through the DbSet. Because it was loaded by this tracked context,
            // SaveChangesAsync issues the delete.
            deleteContext.NvrServerPermissions.Remove(permissionDto);

            await deleteContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }
        finally
        {
            if (deleteContext is not null)
                await deleteContext.DisposeAsync();
        }
    }

    /// <summary>
    /// Deletes every NVR permission row for the server, across all roles, and returns the ids of
    /// the roles that had one. If no role references the server, the list is empty and the save has
    /// nothing to write.
    /// </summary>
    public async Task<IReadOnlyList<RoleId>> RemoveServerForAllRolesAsync(
        NvrServerId serverId,
        IRepositoryReporter reporter,
        CancellationToken cancellationToken)
    {
        DBContext deleteContext = GetContext();
        try
        {
            // Role is included because each removed row's role id is read in the loop to build the
            // result.
            List<NvrServerPermissionDTO> servers = await deleteContext.NvrServerPermissions
                .Include(r => r.Role)
                .Where(r => r.InternalId == serverId.InternalId)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            // небольшие числа поэтому перебором
            List<RoleId> result = [];
            // Each removal is only marked here. The single SaveChangesAsync below commits all of
            // them together, so either every row is deleted or, if the save throws, none are.
            foreach (NvrServerPermissionDTO server in servers)
            {
                deleteContext.NvrServerPermissions.Remove(server);
                result.Add(new(server.Role.Id));
            }

            await deleteContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return result;
        }
        finally
        {
            if (deleteContext is not null)
                await deleteContext.DisposeAsync();
        }
    }
    /// <summary>
    /// Maps a stored NVR permission row to the domain value, carrying only the role on the server
    /// and the order-creation flag.
    /// </summary>
    private static NvrServerPermissions Convert(NvrServerPermissionDTO dto)
    {
        return new(dto.RoleOnServer, dto.CanCreateOrders);
    }

    /// <summary>
    /// Raised by the video-server add-or-update method after it saves successfully, with the role
    /// identity, the server id and the new permissions.
    /// </summary>
    public event VideoServerPermissionsChangedHandler? VideoServerPermissionsChanged;

    /// <summary>
    /// Lists the video servers that a role has permission rows for, or returns null when the role
    /// does not exist. The read is untracked because nothing is modified.
    /// </summary>
    public async Task<IReadOnlyList<VideoServerId>?> TryGetVideoServersAsync(
        RoleId roleId, 
        IRoleOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        DBContext readContext = GetContext();
        try
        {
            RoleDTO? roleDto = readContext.Roles
                .AsNoTracking()
                .Include(r => r.ServerPermissions)
                .FirstOrDefault(r => r.Id == roleId.InternalId)
                ;

            if (roleDto is null)
            {
                reporter.RoleNotFound();
                return null;
            }

            return roleDto.ServerPermissions
                .Select(r =>
                {
                    // Stored ids that VideoServerId.TryCreate rejects become null and are filtered
                    // out below. An unparsable row is skipped without being reported, so the list
                    // can be shorter than the number of rows.
                    if (!VideoServerId.TryCreate(r.InternalId, out VideoServerId? result))
                        return null;
                    return result;
                })
                .Where(item => item is not null)
                .Cast<VideoServerId>()
                .ToArray();
        }
        finally
        {
            if (readContext is not null)
                await readContext.DisposeAsync();
        }
    }

    /// <summary>
    /// Video-server rows are matched by comparing the stored string InternalId with
    /// serverId.ToString(), unlike the NVR methods, which compare InternalId values directly.
    /// </summary>
    public async Task<ServerPermissions?> TryGetServerPermissionsAsync(
        RoleId roleId,
        VideoServerId serverId,
        IServerPermissionsOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        DBContext readContext = GetContext();
        try
        {

            // ThenInclude loads each server row's channel rows together with it, so they are
            // present when the matched row is converted.
            RoleDTO? roleDto = await readContext.Roles
                .AsNoTracking()
                .Include(r => r.ServerPermissions).ThenInclude(s => s.ChannelPermissions)
                .FirstOrDefaultAsync(r => r.Id == roleId.InternalId)
                ;

            if (roleDto is null)
            {
                reporter.RoleNotFound(roleId);
                return null;
            }

            ServerPermissionDTO? serverDto = roleDto.ServerPermissions.FirstOrDefault(
                r => r.InternalId == serverId.ToString());

            if (serverDto is null)
            {
                reporter.ServerNotFound();
                return null;
            }

            // The null check above already guarantees serverDto is set here.
            return serverDto!.ToServerPermissions();
        }
        finally
        {
            if (readContext is not null)
                await readContext.DisposeAsync();
        }
    }

    /// <summary>
    /// Video-server counterpart of the NVR add-or-update. Here the permissions also carry an
    /// ordered channel list, stored as child rows.
    /// </summary>
    public async Task<bool> TryAddOrUpdateServerPermissionsAsync(
        RoleId roleId,
        VideoServerId serverId,
        Func<IServerPermissions?, ServerPermissions> getNewPermissions,
        IServerPermissionsOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        DBContext updateContext = GetContext();
        RoleIdentity role;
        ServerPermissions permissions;
        try
        {

            // Channel rows are loaded sorted by OrderNumber, so the current permissions passed to
            // the delegate list channels in their saved order.
            RoleDTO? roleDto = updateContext.Roles
                .Include(r => r.ServerPermissions)
                .ThenInclude(r => r.ChannelPermissions
                    .OrderBy(c => c.OrderNumber))
                .FirstOrDefault(
                    r => r.Id == roleId.InternalId)
                ;

            if (roleDto is null)
            {
                reporter.RoleNotFound(roleId);
                return false;
            }

            ServerPermissionDTO? serverDto = roleDto.ServerPermissions
                .FirstOrDefault(r => r.InternalId == serverId.ToString());

            ServerPermissions? current = serverDto?.ToServerPermissions();

            permissions = getNewPermissions(current);

            if (serverDto is null)
            {
                // A new row is keyed by serverId.ToString(). Channel rows take OrderNumber from
                // their position in permissions.Channels, so channels [A, B, C] are stored as 0, 1
                // and 2 and read back in that order.
                serverDto = new(serverId.ToString())
                {
                    AccessLevelForEvents = permissions.AccessLevelForEvents.ToServerValue(),
                    TxLimit = permissions.TxLimit,
                    CanConnectLog = permissions.Log.CanConnect,
                    CanPlayArchiveLog = permissions.Log.CanPlayArchive,
                    CanConnectServer = permissions.Server.CanConnect,
                    CanControlServer = permissions.Server.CanControl,
                    CanPlayArchiveServer = permissions.Server.CanPlayArchive,
                    CanSetupServer = permissions.Server.CanSetup,
                    ChannelPermissions = permissions.Channels.Select(
                        (r, index) => new ChannelPermissionDTO()
                        {
                            OrderNumber = index,
                            CanConnectAudio = r.AudioPermissions.CanConnect,
                            CanPlayArchiveAudio = r.AudioPermissions.CanPlayArchive,
                            CanConnectChannel = r.CanConnect,
                            CanControlChannel = r.CanControl,
                            CanPlayArchiveChannel = r.CanPlayArchive,
                            CanSetupChannel = r.CanSetup
                        })
                        .ToList()
                };
                // Adding the row to the tracked role's collection makes SaveChangesAsync insert it
                // linked to this role.
                roleDto.ServerPermissions.Add(serverDto);
            }
            else
            {
                serverDto.AccessLevelForEvents = permissions.AccessLevelForEvents.ToServerValue();
                serverDto.TxLimit = permissions.TxLimit;
                serverDto.InternalId = serverId.ToString();
                serverDto.CanConnectLog = permissions.Log.CanConnect;
                serverDto.CanPlayArchiveLog = permissions.Log.CanPlayArchive;
                serverDto.CanControlServer = permissions.Server.CanControl;
                serverDto.CanPlayArchiveServer = permissions.Server.CanPlayArchive;
                serverDto.CanConnectServer = permissions.Server.CanConnect;
                serverDto.CanSetupServer = permissions.Server.CanSetup;
                // The channel list is replaced, not merged. If the role had 3 channels and the new
                // permissions have 2, the collection ends with two new rows numbered 0 and 1.
                serverDto.ChannelPermissions.Clear();
                serverDto.ChannelPermissions.AddRange(
                    permissions.Channels.Select(
                        (r, index) => new ChannelPermissionDTO()
                        {
                            OrderNumber = index,
                            CanConnectAudio = r.AudioPermissions.CanConnect,
                            CanPlayArchiveAudio = r.AudioPermissions.CanPlayArchive,
                            CanConnectChannel = r.CanConnect,
                            CanControlChannel = r.CanControl,
                            CanPlayArchiveChannel = r.CanPlayArchive,
                            CanSetupChannel = r.CanSetup
                        }));
            }

            await updateContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

            role = new RoleIdentity(roleId, roleDto.Name);
        }
        finally
        {
            if (updateContext is not null)
                await updateContext.DisposeAsync();
        }

        // As in the NVR variant, this is raised only after a successful save and outside the
        // context.
        VideoServerPermissionsChanged?.Invoke(role, serverId, permissions);
        return true;
    }

    /// <summary>
    /// Removes the role's permission row for one video server. Channel rows are not loaded, since
    /// only the server row is removed here.
    /// </summary>
    public async Task<bool> TryDeleteServerPermissionsAsync(
        RoleId roleId,
        VideoServerId serverId,
        IServerPermissionsOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        DBContext deleteContext = GetContext();
        try
        {

            RoleDTO? roleDto = deleteContext.Roles
                .Include(r => r.ServerPermissions)
                .FirstOrDefault(
                    r => r.Id == roleId.InternalId)
                ;

            if (roleDto is null)
            {
                reporter.RoleNotFound(roleId);
                return false;
            }

            ServerPermissionDTO? serverDto = roleDto.ServerPermissions
                .FirstOrDefault(r => r.InternalId == serverId.ToString());

            if (serverDto is null)
            {
                reporter.ServerNotFound();
                return false;
            }

            deleteContext.ServerPermissions.Remove(serverDto);

            await deleteContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }
        finally
        {
            if (deleteContext is not null)
                await deleteContext.DisposeAsync();
        }
    }

    /// <summary>
    /// Deletes every video-server permission row matching serverId.ToString() across all roles and
    /// returns the affected role ids, which is empty when there are none.
    /// </summary>
    public async Task<IReadOnlyList<RoleId>> RemoveServerForAllRolesAsync(
        VideoServerId serverId,
        IRepositoryReporter reporter,
        CancellationToken cancellationToken)
    {
        DBContext deleteContext = GetContext();
        try
        {
            List<ServerPermissionDTO> servers = await deleteContext.ServerPermissions
                .Include(r => r.Role)
                .Where(r => r.InternalId == serverId.ToString())
                .ToListAsync(cancellationToken)
                ;

            // небольшие числа поэтому перебором
            List<RoleId> result = [];
            // Removals are collected and committed by one SaveChangesAsync, and Role was included
            // so that its id can be read for the result.
            foreach (ServerPermissionDTO server in servers)
            {
                deleteContext.ServerPermissions.Remove(server);
                result.Add(new(server.Role.Id));
            }

            await deleteContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return result;
        }
        finally
        {
            if (deleteContext is not null)
                await deleteContext.DisposeAsync();
        }
    }

    /// <summary>
    /// Sets the age limit that RemoveOutdated uses to compute its cutoff. The value is kept in a
    /// field, so it applies to later calls.
    /// </summary>
    void IUserActionsRepository.UpdateSettings(TimeSpan archiveDepth) => 
        _userActionsArchiveDepth = archiveDepth;

    /// <summary>
    /// Returns up to 1000 user actions that match the caller's filter, oldest first by
    /// EnterpriseTime. Newer matches beyond the first 1000 are not returned.
    /// </summary>
    public async Task<IReadOnlyList<UserAction>> GetAllAsync(
        Action<IUserActionsFilterBuilder> tryBuildFilter,
        IQueryBuilderReporter reporter,
        CancellationToken cancellationToken)
    {
        DBContext readContext = GetContext();
        try
        {

            // The builder wraps an untracked query. The caller's delegate adds conditions to it
            // and can record errors through the reporter.
            UserActionsFilterBuilder builder = new(readContext.UserActions.AsNoTracking(), reporter);

            tryBuildFilter(builder);

            // A filter error returns an empty list, so callers can tell it from "no matches" only
            // through the reporter.
            if (builder.HasError)
                return [];

            List<UserActionDTO> dbResults = await builder.Request
                .OrderBy(dto => dto.EnterpriseTime)
                .Take(1000)
                .ToListAsync(cancellationToken);
            return dbResults
                .Select(dto =>
                {
                    // Rows that TryConvert rejects are dropped, so the result can hold fewer items
                    // than were fetched.
                    if (!TryConvert(dto, out UserAction? result, reporter))
                        return null;
                    return result;
                })
                .Where(item => item is not null)
                .Cast<UserAction>()
                .ToList();
        }
        finally
        {
            if (readContext is not null)
                await readContext.DisposeAsync();
        }
    }

    /// <summary>
    /// Deletes user actions older than now minus the archive depth. For example, with now at 12:00
    /// on day 10 and a 7-day depth, the cutoff is 12:00 on day 3, and only rows strictly earlier
    /// than that are deleted.
    /// </summary>
    async Task IUserActionsRepository.RemoveOutdated(
        DateTime now, 
        IRepositoryReporter reporter,
        CancellationToken cancellationToken)
    {
        DBContext readContext = GetContext();
        try
        {
            // LocalDateTime.FromDateTime takes the date and time components of the DateTime as
            // they are, so the cutoff uses the same clock as the value passed in.
            LocalDateTime archiveOutdatedTime = LocalDateTime.FromDateTime(now - _userActionsArchiveDepth);
            while (true)
            {
                // Each pass fetches at most 1000 old rows, so one pass never loads the whole
                // backlog. The loop repeats until a pass finds nothing.
                List<UserActionDTO> dbResults = await readContext.UserActions
                    .Where(dto => dto.EnterpriseTime < archiveOutdatedTime)
                    .Take(1000)
                    .ToListAsync(cancellationToken);

                // Cancellation is checked after a batch is fetched but before it is removed.
                // Batches saved in earlier passes stay deleted, since each pass commits
                // separately.
                if (cancellationToken.IsCancellationRequested)
                    break;

                if (dbResults.Count == 0)
                    break;

                // The same context is reused across passes. Deleted entities are detached once
                // their save completes, so tracked entries do not pile up from batch to batch.
                readContext.UserActions.RemoveRange(dbResults);
                await readContext.SaveChangesAsync(cancellationToken);
            }
        }
        finally
        {
            if (readContext is not null)
                await readContext.DisposeAsync();
        }
    }

}
