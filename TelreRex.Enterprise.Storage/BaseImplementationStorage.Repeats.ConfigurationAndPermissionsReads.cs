/*
 * Reads server configurations and per-role server permissions from the database through explicit
 * interface implementations of the storage class. Each method opens its own context with
 * GetContext and disposes it asynchronously on return, so calls share no state. A server record is
 * matched by comparing its stored InternalId string with the identifier's ToString() result.
 * Misses are reported to the caller's reporter and answered with null, except for video server
 * permissions, which fall back to defaults.
 */
using Microsoft.EntityFrameworkCore;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Changes;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Expressions;
using TelreRex.Enterprise.Storage.Entities;
using TelreRex.Enterprise.Storage.Infrastructure;

namespace TelreRex.Enterprise.Storage
{
    public abstract partial class BaseImplementationStorage :
        // Общее
        IStorage,
        // Видеосерверы
        IVideoServersConfigurationRepository,
        // Аналитические серверы
        IAnalyticsServersConfigurationRepository,
        // Пользователи
        IUsersRepository, IRolesRepository,
        // Сервис резервирования каналов
        IChannelsReservingConfigStorage, IChannelsReservingStateStorage, IChannelsReservingHistoryStorage,
        // История действий пользователей
        IUserActionsRepository, IUserActionsWriter,
        // Обработка событий
        IEventsHandlingConfigStorage, IEventsHandlingHistoryStorage, IEventsHandlingHistoryWriter,
        // Серверы архивирования данных с видеокамер
        INvrServersConfigurationRepository
    {
        /// <summary>
        /// Looks up a video server configuration. If no row matches, it reports ServerNotFound and
        /// returns null. If a row is found but TryConvert returns false, it also returns null.
        /// </summary>
        async Task<VideoServerConfiguration?> IServersConfigurationRepository<VideoServerId,
                VideoServerConfiguration, VideoServerIdentity>.FindByInternalIdAsync(
            VideoServerId serverId, IServerConfigurationReporter reporter, CancellationToken cancellationToken)
        {
            await using var context = GetContext();

            var server = await context.ServerConfigurations
                .FirstOrDefaultAsync(r => r.InternalId == serverId.ToString(), cancellationToken);

            if (server == null)
            {
                reporter.ServerNotFound();
                return null;
            }

            return TryConvert(server, serverId, reporter, out var result) ? result : null;
        }

        /// <summary>
        /// Same lookup for analytics servers, using the AnalyticsServerConfigurations set and a
        /// TryConvert overload that takes the identifier first.
        /// </summary>
        async Task<AnalyticsServerConfiguration?> IServersConfigurationRepository<AnalyticsServerId,
                AnalyticsServerConfiguration, AnalyticsServerIdentity>.FindByInternalIdAsync(
            AnalyticsServerId serverId, IServerConfigurationReporter reporter, CancellationToken cancellationToken)
        {
            await using var context = GetContext();

            var server = await context.AnalyticsServerConfigurations
                .FirstOrDefaultAsync(r => r.InternalId == serverId.ToString(), cancellationToken);

            if (server == null)
            {
                reporter.ServerNotFound();
                return null;
            }

            return TryConvert(serverId, server, reporter, out var result) ? result : null;
        }

        /// <summary>
        /// Resolves analytics server permissions in two steps: first the role by its InternalId,
        /// then the matching entry in that role's AnalyticsServerPermissions collection.
        /// </summary>
        async Task<AnalyticsServerPermissions?> IUsersRepository.GetPermissionsAsync(RoleId roleId, AnalyticsServerId serverId, IServerPermissionsOperationReporter reporter)
        {
            await using var context = GetContext();

            // AsNoTracking keeps the role out of the change tracker because it is only read.
            // Include loads the permissions collection together with the role so it can be
            // searched in memory below.
            var role = context.Roles.AsNoTracking()
                .Include(r => r.AnalyticsServerPermissions)
                .FirstOrDefault(r => r.Id == roleId.InternalId);

            // Role and server misses are reported through different reporter calls, so the caller
            // can tell which lookup failed. Both return null.
            if (role == null)
            {
                reporter.RoleNotFound(roleId);
                return null;
            }

            var server = role.AnalyticsServerPermissions.FirstOrDefault(r => r.InternalId == serverId.ToString());

            if (server == null)
            {
                reporter.ServerNotFound();
                return null;
            }

            return server.AnalyticsServerPermissions;
        }

        /// <summary>
        /// Never returns null: the defaults built from serverId are returned when the role is
        /// missing, when serverId matches none of the four kinds, or when the role has no entry for
        /// it. The reporter is not called on any of these paths.
        /// </summary>
        async Task<ServerPermissions> IUsersRepository.GetPermissionsAsync(RoleId roleId, VideoServerId serverId, IServerPermissionsOperationReporter reporter, CancellationToken cancellationToken)
        {
            var result = serverId.CreateDefaultPermissions();
            await using var context = GetContext();

            // All four permission collections are included because which one is read depends on
            // the identifier's kind, which is checked only after loading.
            var role = await context.Roles.AsNoTracking()
                .Include(r => r.VideoServerStreamPermissions)
                .Include(r => r.VideoServerArchivePermissions)
                .Include(r => r.VideoServerPtzPermissions)
                .Include(r => r.VideoServerHandlerPermissions)
                .FirstOrDefaultAsync(r => r.Id == roleId.InternalId, cancellationToken);

            if (role == null) return result;

            // Kinds are tested in the order stream, archive, PTZ, handler, and the first match
            // returns. For example, a VideoServerArchiveId with no stored archive entry yields the
            // defaults and never reaches a later branch.
            if (serverId.Is<VideoServerStreamId>(out var videoServerStreamId))
            {
                return role.VideoServerStreamPermissions
                    .FirstOrDefault(r => r.InternalId == videoServerStreamId.ToString())
                    ?.VideoServerStreamPermissions ?? result;
            }

            if (serverId.Is<VideoServerArchiveId>(out var videoServerArchiveId))
            {
                return role.VideoServerArchivePermissions
                    .FirstOrDefault(r => r.InternalId == videoServerArchiveId.ToString())
                    ?.VideoServerArchivePermissions ?? result;
            }

            if (serverId.Is<VideoServerPtzId>(out var videoServerPtzId))
            {
                return role.VideoServerPtzPermissions
                    .FirstOrDefault(r => r.InternalId == videoServerPtzId.ToString())
                    ?.VideoServerPtzPermissions ?? result;
            }

            if (serverId.Is<VideoServerHandlerId>(out var videoServerHandlerId))
            {
                return role.VideoServerHandlerPermissions
                    .FirstOrDefault(r => r.InternalId == videoServerHandlerId.ToString())
                    ?.VideoServerHandlerPermissions ?? result;
            }

            return result;
        }
    }
}
