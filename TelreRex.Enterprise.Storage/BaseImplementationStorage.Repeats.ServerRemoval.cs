/*
 * Deletes the stored rows tied to an analytics, NVR or video server and returns a RoleId built
 * from each deleted row's Id. Each overload opens its own context and filters the matching rows.
 * It returns an empty array when nothing matches. Otherwise it reads the ids into a list, removes
 * the rows and saves once.
 */
using Microsoft.EntityFrameworkCore;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Storage.Entities;
using System;

namespace TelreRex.Enterprise.Storage;

public abstract partial class BaseImplementationStorage : IStorage,
    IVideoServersConfigurationRepository,
    IAnalyticsServersConfigurationRepository,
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
    INvrServersConfigurationRepository
{
    public async Task<IReadOnlyList<RoleId>> Remove(AnalyticsServerId serverId, CancellationToken cancellationToken)
    {
        // The context is disposed asynchronously when the method exits, so tracked entities do not
        // outlive the call.
        await using var context = GetContext();
            
        // Rows match when their Url equals the id's string form, so every row sharing that Url is
        // removed.
        var servers = context.AnalyticsServerConfigurations.Where(r => r.Url == serverId.ToString());
            
        // Any is a separate query; with no matches the method returns without calling
        // SaveChangesAsync.
        if (!servers.Any()) return Array.Empty<RoleId>();
        
        // ToList reads the ids now, before the rows are deleted.
        var roleIds = servers.Select(r => new RoleId(r.Id)).ToList();
            
        context.AnalyticsServerConfigurations.RemoveRange(servers);
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        
        return roleIds;
    }
    
    public async Task<IReadOnlyList<RoleId>> Remove(NvrServerId serverId, CancellationToken cancellationToken)
    {
        await using var context = GetContext();

        // NVR rows are compared on InternalId directly rather than through a string conversion.
        var nvrServers = context.NvrServerConfigurations.Where(r => r.InternalId == serverId.InternalId);

        if (!nvrServers.Any()) return Array.Empty<RoleId>();
        
        var roleIds = nvrServers.Select(r => new RoleId(r.Id)).ToList();
            
        context.NvrServerConfigurations.RemoveRange(nvrServers);
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        
        return roleIds;
    }

    public async Task<IReadOnlyList<RoleId>> Remove(VideoServerId serverId, CancellationToken cancellationToken)
    {
        await using var context = GetContext();
            
        // For video servers the removed rows are ServerPermissions whose InternalId equals the
        // id's string form.
        var permissions = context.ServerPermissions.Where(r => r.InternalId == serverId.ToString());
            
        if (!permissions.Any()) return Array.Empty<RoleId>();
        
        var roleIds = permissions.Select(r => new RoleId(r.Id)).ToList();
            
        context.ServerPermissions.RemoveRange(permissions);
        // All removals are written in this single SaveChangesAsync call.
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        
        return roleIds;
    }
}
