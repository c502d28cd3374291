/*
 * Reads events-handling data through an EF Core context: config groups as id–name pairs, and a
 * filtered, time-ordered slice of handling history matched in memory to trigger names and
 * severities. Each method opens its own context and disposes it on return. For history, the
 * caller's callback shapes the query, a filter error yields null, and rows whose trigger cannot be
 * matched to exactly one trigger are reported and dropped.
 */
using Microsoft.EntityFrameworkCore;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Servers.Design;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.ChannelsReserving;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.Shared.UserActions;
using TelreRex.Enterprise.Domain.Shared.UsersConfiguration;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UserActions.Designer;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Domain.UsersConfig.Designer;
using TelreRex.Enterprise.Query.Lang;
using TelreRex.Enterprise.Storage.Entities;
using TelreRex.Enterprise.Storage.Entities.ChannelsReserving;
using TelreRex.Enterprise.Storage.Entities.EventsHandling;
using TelreRex.Enterprise.Storage.Entities.Servers.Config;
using TelreRex.Enterprise.Storage.Entities.Servers.Design;
using TelreRex.Enterprise.Storage.Entities.UserActions;
using TelreRex.Enterprise.Storage.Entities.UsersConfig;
using TelreRex.Enterprise.Storage.Query;
using TelreRex.Enterprise.Tracing;
using NodaTime.Extensions;
using NodaTime.Text;
using MSLogging = Microsoft.Extensions.Logging;

namespace TelreRex.Enterprise.Storage;

public abstract partial class BaseImplementationStorage : IStorage
{
    public async Task<IReadOnlyList<ConfigGroupIdentity>>
        GetConfigGroups()
    {
        await using var context = GetContext();

        // Only id and name are projected and fetched synchronously with ToArray, before mapping to
        // domain identities in memory.
        var query = context
            .EventsHandlingConfigGroups
            .Select(g => new
            {
                g.Id, g.Name
            })
            .ToArray();

        var result = query
            .Select(
                dto => new ConfigGroupIdentity(
                    new ConfigGroupId(dto.Id), dto.Name))
            .ToList();

        return result;
    }

    public async Task<IReadOnlyList<HandlingEventHistoryBase>>
        FindHistory(
        IQueryBuilderReporter reporter,
        Action<IHandlingEventsFilterBuilder> tryBuildFilter,
        CancellationToken cancellationToken)
    {
        await using var context = GetContext();

        var query = context
            .EventsHandlingHistory
            .AsNoTracking()
            .Include(r => r.Actions.OrderBy(a => a.TimeStamp));

        var filter = new HandlingEventsFilterBuilder(query, reporter);

        // The callback adds conditions to the filter's request; problems go to the reporter and
        // set HasError.
        tryBuildFilter(filter);

        // Callers get null, not an empty list, when the filter could not be built.
        if (filter.HasError)
            return null;

        // All triggers are loaded once and matched per row in memory instead of joined in the
        // query.
        var triggers = await context
            .EventsHandlingTriggers
            .AsNoTracking()
            .Select(
                t => new
                {
                    t.Id, t.Name, t.Severity
                })
            .Select(
                t => new TriggerInternalDescription(
                    new TriggerIdentity(
                        new TriggerId(t.Id), t.Name),
                    t.Severity))
            .ToListAsync(cancellationToken);

        // Ordering before Take keeps the 1000 earliest matching records; without it, which rows
        // come back would be unspecified.
        var dtos = await filter
            .Request
            .OrderBy(dto => dto.TimeStamp)
            .Take(1000)
            .ToListAsync(cancellationToken);

        var items = dtos
            .Select(
                dto =>
                {
                    // Linear scan per row: zero matches reports NotFoundTriggerId, two or more
                    // report MultiplyEntries, and in both cases the row becomes null.
                    var tr = triggers
                        .Where(
                            tr => tr.Identity.Id == dto.TriggerId)
                        .ToArray();

                    if (tr.Length == 0)
                    {
                        reporter.Send(
                            RepositoryErrorCodes.NotFoundTriggerId,
                            $"for {dto.Id}");
                        return null;
                    }

                    if (tr.Length > 1)
                    {
                        reporter.Send(
                            StandardErrorCodes.MultiplyEntries,
                            $"for {dto.Id}");
                        return null;
                    }

                    var item = dto.CreateHistoryWith(
                        tr[0].Identity, tr[0].Severity);

                    return item;
                })
            .ToList();

        // Removes rows skipped above, so one bad trigger drops only its own records.
        return items
            // ReSharper disable once ConvertClosureToMethodGroup
            .Where(item => item != null)
            // ReSharper disable once RedundantEnumerableCastCall
            .Cast<HandlingEventHistoryBase>()
            .ToList();
    }
}
