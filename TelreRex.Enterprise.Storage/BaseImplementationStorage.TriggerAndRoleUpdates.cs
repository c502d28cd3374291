using System.Collections.Immutable;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Expressions;
using TelreRex.Enterprise.Storage.Entities;
using TelreRex.Enterprise.Storage.Entities.EventsHandling;
using NodaTime;

namespace TelreRex.Enterprise.Storage;

public abstract partial class BaseImplementationStorage : IStorage,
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
    #region IAnalyticsServersConfigurationStorage

#if STORAGE_REPEATS // repeat of TryUpdateUriAsync
    public async Task<bool> CheckAddressAsync(AnalyticsServerId serverId, ServerAddress newServerAddress,
        IServerConfigurationReporter reporter, CancellationToken cancellationToken)
    {
        await using DBContext context = GetContext();
        AnalyticsServerConfigurationDTO? serverConfiguration = await context.AnalyticsServersConfigurations
            .SingleOrDefaultAsync(c => c.Id == serverId.InternalId, cancellationToken);

        if (serverConfiguration == null)
        {
            reporter.ServerNotFound(serverId);
            return false;
        }

        // The URL is written only when it differs, so an unchanged address costs no save. Finding
        // the server still returns true either way.
        if (serverConfiguration.Url != newServerAddress.InternalUrl)
        {
            serverConfiguration.Url = newServerAddress.InternalUrl;
            await context.SaveChangesAsync(cancellationToken);
        }

        return true;
    }
#endif
    #endregion

    #region IEventsHandlingConfigStorage

    public async Task<AnalyticsEventTrigger?> UpdateTriggerAsync(
        TriggerId triggerId,
        UpdateAnalyticsEventTriggerRequest request,
        ITriggerOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        await using DBContext context = GetContext();
        // Triggers with no GroupId are reported as not found. Channels are included because the
        // diff below needs the current set.
        AnalyticsEventTriggerDTO? analyticsEventTriggerDto = await context.EventsHandlingTriggers
            .Where(dto => dto.Id == triggerId.InternalId && dto.GroupId != null)
            .OfType<AnalyticsEventTriggerDTO>()
            .Include(t => t.Channels)
            // The answer shows the trigger's to-do list, changed or not.
            .Include(t => t.ToDoList)
            .FirstOrDefaultAsync(cancellationToken);

        if (analyticsEventTriggerDto == null)
        {
            reporter.TriggerNotFound(triggerId);
            return null;
        }

        // A null channel list leaves the channels as they are. An empty list removes every channel
        // from the trigger.
        if (request.Channels != null)
        {
            List<ChannelsDTO> newChannels = Convert(request.Channels, reporter);
            ChannelsDTOContentEqualityComparer comparer = new ();

            // The channel sets are compared by content, not by entity identity. A channel present
            // in both sets stays untouched, so its row is kept. For example, with existing {A, B}
            // and requested {B, C}, only A is removed and only C is added.
            ChannelsDTO[] upaddCh = newChannels.Except(analyticsEventTriggerDto.Channels, comparer).ToArray();
            ChannelsDTO[] toRemCh = analyticsEventTriggerDto.Channels.Except(newChannels, comparer).ToArray();

            foreach (ChannelsDTO channel in toRemCh)
            {
                analyticsEventTriggerDto.Channels.Remove(channel);
            }

            analyticsEventTriggerDto.Channels.AddRange(upaddCh);
        }

        if (request.EventKind != null && analyticsEventTriggerDto.EventKind != request.EventKind.InternalName)
        {
            analyticsEventTriggerDto.EventKind = request.EventKind.InternalName;
        }

        if (request.Expression.IsDefined)
        {
            string newExpression = Convert(request.Expression);
            if (analyticsEventTriggerDto.Expression != newExpression)
            {
                analyticsEventTriggerDto.Expression = newExpression;
            }
        }

        if (request.Name != null && analyticsEventTriggerDto.Name != request.Name)
        {
            analyticsEventTriggerDto.Name = request.Name;
        }

        if (request.Severity.HasValue &&
            analyticsEventTriggerDto.Severity != request.Severity)
        {
            analyticsEventTriggerDto.Severity = request.Severity.Value;
        }

        // The comparison is made as a NodaTime Duration, because the entity stores Duration and
        // the request carries a TimeSpan.
        if (request.SilenceTime.HasValue &&
            analyticsEventTriggerDto.SilenceTime != Duration.FromTimeSpan(request.SilenceTime.Value))
        {
            analyticsEventTriggerDto.SilenceTime = Duration.FromTimeSpan(request.SilenceTime.Value);
        }

        if (request.ToDoListId.IsDefined)
        {
            if (request.ToDoListId.IsNull)
            {
                analyticsEventTriggerDto.ToDoListId = null;
            }
            else if (request.ToDoListId.TryGetValue(out ToDoListId toDoListIdId))
            {
                analyticsEventTriggerDto.ToDoList = await TryGetToDoListInternalAsync(context, toDoListIdId, reporter, cancellationToken);
            }
        }

        // Saving comes before the conversion and the event, so a failed save throws before any
        // listener is told. The event fires even when no field changed.
        await context.SaveChangesAsync(cancellationToken);

        AnalyticsEventTrigger trigger = Convert(analyticsEventTriggerDto,ConvertToIdentityOrNull(analyticsEventTriggerDto.ToDoList),reporter);

        ConfigGroupTriggersChanged?.Invoke();
        return trigger;
    }

    #endregion

    #region IRolesRepository

    public async Task<bool> UpdateRolePropertiesAsync(
        RoleId id,
        ICreateOrUpdateRoleReporter reporter,
        RolePropertiesUpdateRequest properties,
        CancellationToken cancellationToken)
    {
        bool localSecurityChanged = false;
        bool propertiesChanged = false;
        RoleLocalSecurity localSecurity;
        RoleDescription roleDescription;

        await using (DBContext context = GetContext())
        {
            RoleDTO? roleDto = context.Roles
                .Include(r => r.Users)
                .Include(r => r.ParentRoles)
                .FirstOrDefault(r => r.Id == id.InternalId);

            if (roleDto == null)
            {
                reporter.RoleNotFound();
                return false;
            }

            // Each helper call receives one of two flags by ref. Name, profile and the auth-server
            // flag go to propertiesChanged, and the export, watermark, reports, settings and snapshot flags
            // go to localSecurityChanged. This keeps the two events separate.
            roleDto.Name = MethodsHelper.ChangedOrNotValueMethod(ref propertiesChanged, roleDto.Name, properties.RoleName);
            if (properties.Properties != null)
            {
                SubjectLocalSecurity? securityRequest = properties.Properties.LocalSecurity;
                roleDto.ProfileName = MethodsHelper.ChangedOrNotNullableValueMethod(ref propertiesChanged,
                    roleDto.ProfileName, properties.Properties.ProfileName);
                roleDto.UseAuthServer = MethodsHelper.ChangedOrNotValueMethod(ref propertiesChanged,
                    roleDto.UseAuthServer, properties.Properties.UseAuthServer);
                roleDto.ForbidArchiveExport = MethodsHelper.ChangedOrNotValueMethod(ref localSecurityChanged,
                    roleDto.ForbidArchiveExport, securityRequest?.ForbidArchiveExport);
                roleDto.PutWatermark = MethodsHelper.ChangedOrNotValueMethod(ref localSecurityChanged,
                    roleDto.PutWatermark, securityRequest?.PutWatermark);
                roleDto.ForbidReports = MethodsHelper.ChangedOrNotValueMethod(ref localSecurityChanged,
                    roleDto.ForbidReports, securityRequest?.ForbidReports);
                roleDto.ForbidSettings = MethodsHelper.ChangedOrNotValueMethod(ref localSecurityChanged,
                    roleDto.ForbidSettings, securityRequest?.ForbidSettings);
                roleDto.ForbidSnapshots = MethodsHelper.ChangedOrNotValueMethod(ref localSecurityChanged,
                    roleDto.ForbidSnapshots, securityRequest?.ForbidSnapshots);
            }

            // A unique-name violation is reported as RoleWithNameAlreadyExist and makes the method
            // return false. In that case neither event is raised.
            bool isSaved = await SaveChangesAnd(CheckUniqueViolation, context,
                () => reporter.RoleWithTheSameNameAlreadyExist(roleDto.Name), cancellationToken);

            if (!isSaved)
            {
                return false;
            }

            // These snapshots are built while the context is still open, because the entity is
            // read after disposal only through them.
            localSecurity = new RoleLocalSecurity(new RoleIdentity(id, roleDto.Name), roleDto.ToLocalSecurity());
            roleDescription = roleDto.ToRoleDescription();
        }

        // Events are raised after the context is disposed and only after a successful save.
        if (localSecurityChanged)
        {
            RoleLocalSecurityChanged?.Invoke(localSecurity);
        }

        if (propertiesChanged)
        {
            RolePropertiesChanged?.Invoke(roleDescription);
        }

        return true;
    }

    #endregion
}
