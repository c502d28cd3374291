/*
 * Checks login credentials, deletes user groups, and reads alarm triggers and event history from
 * the database. Every failure is reported through the reporter object passed in, and the method
 * then returns null or false instead of throwing. Each method that queries directly opens its own
 * context from GetContext and disposes it when it returns, so no tracked entities outlive a call.
 * The history read loads the event and its trigger in two separate queries and then converts them
 * together.
 */
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.Shared.PagedResult;
using TelreRex.Enterprise.Storage.Entities;
using TelreRex.Enterprise.Storage.Entities.ChannelsReserving;
using TelreRex.Enterprise.Storage.Entities.EventsHandling;
using TelreRex.Enterprise.Expressions.Mapping;
using TelreRex.Enterprise.Expressions;
using TelreRex.Enterprise.Storage.Specifications;

using Microsoft.EntityFrameworkCore;

using System.Linq.Expressions;

using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Domain;
using TelreRex.Enterprise.Domain.UserActions;

namespace TelreRex.Enterprise.Storage;

public abstract partial class BaseImplementationStorage : IStorage
{
    /// <summary>
    /// Runs three checks in order: the user exists, the password can be verified, and the password
    /// matches. Only a user who passes all three is turned into an identity.
    /// </summary>
    public async Task<UserIdentity?> TryLoginAsync(UserName login, string password, IUserLoginReporter reporter, CancellationToken cancellationToken)
    {
        UserDTO? dto = await TryGetUserByNameInternalAsync(login.Name, cancellationToken);
        if (dto == null)
        {
            reporter.UserNotFound();
            return null;
        }

        // The stored hash is decoded from base64 together with the user's encryption method. A
        // false return means verification could not be carried out at all; unlike the
        // rejected-password case below, this method adds no report of its own.
        if (!GuardantService.TryVerifyPassword(password, Hash.CreateFromBase64(dto.PasswordHash, dto.EncryptMethod), reporter, out bool accepted))
        {
            return null;
        }

        if (!accepted)
        {
            reporter.InvalidPassword();
            return null;
        }

        return dto.ToUserIdentity();
    }

    public async Task<bool> TryDeleteGroupAsync(UserGroupId groupId, IDeleteUserGroupReporter reporter, CancellationToken cancellationToken)
    {
        await using DBContext context = GetContext();

        // Looks the group up by its internal primary key value.
        GroupDTO? dto = await context.Groups.FindAsync(new object?[] { groupId.InternalId }, cancellationToken: cancellationToken);
        if (dto == null)
        {
            reporter.GroupNotFound(groupId);
            return false;
        }

        // Administrator groups are stored as their own DTO subtype and can never be removed
        // through this method.
        if (dto is AdministratorGroupDTO)
        {
            reporter.AdministratorDeleteNotAllowed(groupId);
            return false;
        }

        context.Groups.Remove(dto);

        // The reporter is passed into the commit, and a failed save makes this method return
        // false.
        if (!await context.TryCommitChangesAsync(reporter, cancellationToken))
        {
            return false;
        }

        return true;
    }

    public async Task<IReadOnlyList<TriggerIdentity>> GetHandlingTriggersAsync(CancellationToken cancellationToken)
    {
        await using DBContext context = GetContext();

        // Only the Id and Name columns are read, without tracking. The wrapping into domain types
        // happens in memory afterwards.
        var result = await context.EventsHandlingTriggers.AsNoTracking()
                                                         .Select(dto => new { dto.Id, dto.Name })
                                                         .ToArrayAsync(cancellationToken);

        return result.Select(dto => new TriggerIdentity(new TriggerId(dto.Id), dto.Name)).ToList();
    }

    public async Task<HandlingEventHistoryBase?> FindEventHistoryByIdAsync(HandlingEventId eventId, IEventsHandlingHistoryReporter reporter, CancellationToken cancellationToken)
    {
        await using DBContext context = GetContext();

        // The filtered Include returns the event's actions sorted by TimeStamp.
        HandlingEventHistoryDTO? dto = await context.EventsHandlingHistory.AsNoTracking().Where(h => h.Id == eventId.InternalId).Include(h => h.Actions.OrderBy(a => a.TimeStamp)).FirstOrDefaultAsync(cancellationToken);
        if (dto == null)
        {
            reporter.EventNotFound(eventId);
            return null;
        }

        // The trigger is fetched separately and may be absent. In that case conversion receives an
        // empty trigger list rather than a null.
        var trigger = await context.EventsHandlingTriggers.AsNoTracking().Where(t => t.Id == dto.TriggerId)
                                                     .Select(t => new { t.Id, t.Name, t.Severity })
                                                     .FirstOrDefaultAsync(cancellationToken);

        TriggerInternalDescription[] availableTriggers = trigger != null ? [new TriggerInternalDescription(new TriggerIdentity(new TriggerId(trigger.Id), trigger.Name), trigger.Severity)]
                                                                         : Array.Empty<TriggerInternalDescription>();

        return TryConvert(dto, availableTriggers, reporter, out HandlingEventHistoryBase? result) ? result : null;
    }
}
#pragma warning restore CS8524
#pragma warning restore IDE0010
