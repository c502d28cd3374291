using System.Data;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Expressions;
using TelreRex.Enterprise.Storage.Entities;
using TelreRex.Enterprise.Storage.Entities.EventsHandling;
using NodaTime;
using NodaTime.Text;

namespace TelreRex.Enterprise.Storage
{
    public abstract partial class BaseImplementationStorage :
        IStorage,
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
        /// <summary>
        /// Of the given server's reservation history entries whose backup channel started before
        /// trimTime, deletes those that ended by then and starts the others at trimTime, all in one
        /// save.
        /// </summary>
        public async Task TrimReservationHistoryAsync(VideoServerId serverId, DateTime trimTime, CancellationToken cancellationToken = default)
        {
            // trimTime is converted as a local date-time without zone or offset, so its
            // DateTimeKind is not applied to the comparison.
            var nTrimTime = LocalDateTime.FromDateTime(trimTime);

            var context = GetContext();
            try
            {
                // Matches on the server's string form, the same form used when entries are written
                // under BackupVideoServerInternalId.
                var histories = await context.ReservationHistories.Where(r => 
                    r.BackupChannelDateTimeStart < nTrimTime 
                    && r.BackupVideoServerInternalId == serverId.ToString())
                    .ToArrayAsync(cancellationToken);

                var copiedReservations = histories.Where(r => r.BackupChannelDateTimeEnd > nTrimTime);
                var actualReservations = histories.Where(r => r.BackupChannelDateTimeEnd <= nTrimTime);

                foreach (var copiedReservation in copiedReservations)
                {
                    var delta = nTrimTime - copiedReservation.BackupChannelDateTimeStart;
                    copiedReservation.BackupChannelDateTimeStart = nTrimTime;

                    copiedReservation.ReservedChannelDateTimeStart += delta;
                }

                // Removal is only tracked here; nothing reaches the database until the save below,
                // so a cancelled save leaves history untouched.
                context.ReservationHistories.RemoveRange(actualReservations);
                await context.SaveChangesAsync(cancellationToken);
            }
            finally
            {
                if (context != null)
                    await context.DisposeAsync();
            }
        }



        /// <summary>
        /// Returns null after reporting when the name is blank or already taken; otherwise saves
        /// the group, its roles and found triggers together.
        /// </summary>
        public async Task<ConfigGroup?> AddGroupAsync(AddGroupRequest request, IAddConfigGroupReporter reporter, CancellationToken cancellationToken = default)
        {
            // Checked before opening a context, so blank or whitespace-only names cost no database
            // round trip.
            if (string.IsNullOrWhiteSpace(request.Name))
            {
                reporter.InvalidName(request.Name);
                return null;
            }

            var context = GetContext();
            try
            {
                // The name check and the insert are separate steps, so two concurrent adds with
                // one name can both pass this check.
                if (await context.EventsHandlingConfigGroups.Where(g => g.Name == request.Name).AnyAsync(cancellationToken))
                {
                    reporter.TheSameNameAlreadyExist(request.Name);
                    return null;
                }

                var dto = EventsHandlingConfigGroupDTO.Create(request.Name);

                await context.EventsHandlingConfigGroups.AddAsync(dto, cancellationToken);

                // The middle tuple value is discarded and every role is stored with 0 in that
                // position.
                foreach (var (roleId, _, escalateTimes) in request.Roles)
                {
                    AddRoleToGroupInternal(new RoleEntry(roleId, 0, escalateTimes), dto, roleId, context);
                }

                var triggers = new List<TriggerDTO>(request.Triggers.Count);

                foreach (var triggerId in request.Triggers)
                {
                    var trigger = await context.EventsHandlingTriggers
                        .AsNoTracking()
                        .Where(dto => dto.Id == triggerId.InternalId && dto.GroupId != null)
                        .Include(t => t.Channels)
                        .Include(t => t.ToDoList)
                        .FirstOrDefaultAsync(cancellationToken);

                    // Trigger ids that match nothing are skipped without reporting, so the
                    // returned group can have fewer triggers than requested.
                    if (trigger == null)
                        continue;  

                    dto.Triggers.Add(trigger);   
                    triggers.Add(trigger);   
                }


                await context.SaveChangesAsync(cancellationToken);


                // Roles in the result come from the request as given, not from what was stored, so
                // they still carry the caller's middle values.
                return new ConfigGroup(new ConfigGroupId(dto.Id), dto.Name, request.Roles, [.. triggers.Select(t => Convert(t, ConvertToIdentityOrNull(t.ToDoList), reporter))]);
                

            }
            finally
            {
                if (context != null)
                    await context.DisposeAsync();
            }
        }

#if STORAGE_REPEATS // repeat of TryAddRoleAsync
        /// <summary>
        /// Returns null after reporting when a role with exactly this name already exists; the name
        /// itself is not checked for blanks.
        /// </summary>
        public async Task<RoleIdentity?> CreateRoleAsync(string name, ICreateOrUpdateRoleReporter reporter, CancellationToken cancellationToken = default)
        {
            var dto = RoleDTO.Create(name);
            
            var context = GetContext();
            try
            {
                var findRole = await context.Roles.FirstOrDefaultAsync(r => r.Name == name, cancellationToken);

                if (findRole != null)
                {
                    reporter.RoleAlreadyExist(name);
                    return null;
                }

                await context.Roles.AddAsync(dto, cancellationToken);

                await context.SaveChangesAsync(cancellationToken);

                // The Id is read only after SaveChangesAsync, once the database has assigned it.
                return new RoleIdentity(dto.Id, name);
            }
            finally
            {
                if (context != null)
                    await context.DisposeAsync();
            }
        }
#endif
    }
}
