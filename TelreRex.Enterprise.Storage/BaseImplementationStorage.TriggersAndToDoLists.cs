using Microsoft.EntityFrameworkCore;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Storage.Entities.EventsHandling;
using System.Diagnostics.CodeAnalysis;

namespace TelreRex.Enterprise.Storage;

public abstract partial class BaseImplementationStorage
{
    public async Task<Trigger?> TryGetGroupTriggerAsync(
        TriggerId triggerId,
        ITriggerOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        await using var readContext = GetContext();
        // The GroupId filter hides triggers already marked as removed.
        var dto = await readContext.EventsHandlingTriggers
            .AsNoTracking()
            .Where(dto => dto.Id == triggerId.InternalId && dto.GroupId != null)
            .Include(t => t.Channels)
            .Include(t => t.ToDoList)
            .FirstOrDefaultAsync(cancellationToken);

        if (dto == null)
        {
            reporter.TriggerNotFound(triggerId);
            return null;
        }

        return Convert(dto, ConvertToIdentityOrNull(dto.ToDoList), reporter);
    }

    public async Task<AnalyticsEventTrigger?> TryAddTriggerToGroupAsync(
        ConfigGroupId groupId,
        AddAnalyticsEventTriggerRequest request,
        IAddTriggerReporter reporter,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            reporter.InvalidTriggerName(request.Name);
            return null;
        }

        await using var writeContext = GetContext();
        // Loaded with tracking in the same context as the new trigger, so saving attaches the
        // trigger to this group instead of inserting a copy of it.
        var groupDto = await writeContext.EventsHandlingConfigGroups
            .Where(dto => dto.Id == groupId.InternalId)
            .FirstOrDefaultAsync(cancellationToken);

        if (groupDto == null)
        {
            reporter.GroupNotFound(groupId);
            return null;
        }

        var channels = Convert(request.Channels, reporter);
        var triggerDto = AnalyticsEventTriggerDTO.Create(groupDto, channels,
            request.EventKind.InternalName, Convert(request.Expression),
            request.Name, request.Severity, NodaTime.Duration.FromTimeSpan(request.SilenceTime));

        // Read through writeContext so the list is tracked and only linked, not inserted again.
        if (request.ToDoListId != null)
            triggerDto.ToDoList = await TryGetToDoListInternalAsync(writeContext, request.ToDoListId.Value, reporter, cancellationToken);

        writeContext.EventsHandlingTriggers.Add(triggerDto);
        await writeContext.SaveChangesAsync(cancellationToken);

        var trigger = Convert(triggerDto, ConvertToIdentityOrNull(triggerDto.ToDoList), reporter);

        // Raised only after the save succeeds, so listeners never see an unsaved trigger.
        ConfigGroupTriggersChanged?.Invoke();
        return trigger;
    }

#if STORAGE_REPEATS // repeat of UpdateTriggerAsync in .TriggerAndRoleUpdates.cs
    public async Task<AnalyticsEventTrigger?> TryUpdateTriggerAsync(
        TriggerId triggerId,
        UpdateAnalyticsEventTriggerRequest request,
        ITriggerOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        await using var updateContext = GetContext();
        var dto = await updateContext.EventsHandlingTriggers
            .Where(dto => dto.Id == triggerId.InternalId)
            .Include(t => t.Channels)
            .FirstOrDefaultAsync(cancellationToken);

        if (dto == null)
        {
            reporter.TriggerNotFound(triggerId);
            return null;
        }

        // Only analytics triggers can be updated here. Any other trigger type is reported and left
        // unchanged.
        if (dto is not AnalyticsEventTriggerDTO analyticsDto)
        {
            reporter.UnexpectedError($"AnalyticsEventTrigger for ID '{triggerId}' not of analytics trigger type.");
            return null;
        }

        bool changed = false;
        if (request.Name != null && analyticsDto.Name != request.Name)
        {
            analyticsDto.Name = request.Name;
            changed = true;
        }
        if (request.Severity != null && analyticsDto.Severity != request.Severity)
        {
            analyticsDto.Severity = request.Severity.Value;
            changed = true;
        }
        if (request.Expression != null)
        {
            var condition = ConvertOrNull(request.Expression, reporter);
            if (condition == null)
            {
                reporter.UnexpectedError($"Unexpected null after conversion EventCondition. Expression was: {request.Expression}");
                return null;
            }

            // Exactly one of ConstantCondition, EventCondition, UnaryOperator or LogicalOperator
            // gets set, chosen by the runtime type of the converted condition.
            var analyzerExpression = new AnalyzerExpressionDTO(new(), new(), string.Empty);
            if (condition is ConstantCondition constantCondition)
                analyzerExpression.ConstantCondition = constantCondition.Value;
            else if (condition is Condition valueCondition)
            {
                try
                {
                    analyzerExpression.EventCondition = EventConditionDTO.Convert(valueCondition);
                }
                catch (Exception ex)
                {
                    reporter.UnexpectedError($"Failed to operate with EventCondition: {valueCondition}, Error: {ex}");
                    return null;
                }
            }
            else if (condition is UnaryOperator unaryCondition)
            {
                try
                {
                    analyzerExpression.UnaryOperator = UnaryOperatorDTO.Convert(unaryCondition);
                }
                catch (Exception ex)
                {
                    reporter.UnexpectedError($"Failed to operate with UnaryOperator: {unaryCondition}, Error: {ex}");
                    return null;
                }
            }
            else if (condition is LogicalOperator binaryCondition)
            {
                try
                {
                    analyzerExpression.LogicalOperator = LogicalOperatorDTO.Convert(binaryCondition);
                }
                catch (Exception ex)
                {
                    reporter.UnexpectedError($"Failed to operate with LogicalOperator: {binaryCondition}, Error: {ex}");
                    return null;
                }
            }
            else
            {
                reporter.UnexpectedError($"Unsupported condition type: {condition} for trigger: {analyticsDto}");
                return null;
            }

            if (analyticsDto.Expression != analyzerExpression)
            {
                analyticsDto.Expression = analyzerExpression;
                changed = true;
            }
        }
        if (request.ToDoListId != null)
        {
            // A list that cannot be found yields null, which clears the trigger's link. The lookup
            // reports it, and the update still goes on.
            var toDoListDto = await TryGetToDoListInternalAsync(updateContext, request.ToDoListId.Value, reporter, cancellationToken);
            if (analyticsDto.ToDoList != toDoListDto)
            {
                analyticsDto.ToDoList = toDoListDto;
                changed = true;
            }
        }
        if (request.SilenceTime != null)
        {
            var duration = NodaTime.Duration.FromTimeSpan(request.SilenceTime.Value);
            if (analyticsDto.SilenceTime != duration)
            {
                analyticsDto.SilenceTime = duration;
                changed = true;
            }
        }
        // Channels are matched on kind plus receiver sequence. Old channels with no such match are
        // either rewritten in place from a new channel of the same kind or dropped. New channels
        // still unused after that become new rows.
        if (request.Channels != null)
        {
            var newChannelsList = Convert(request.Channels, reporter);

            var nonMatchingOldChannels = analyticsDto.Channels.Where(oldNotifyChannel =>
                    !newChannelsList.Any(newNotifyChannel => newNotifyChannel.Kind == oldNotifyChannel.ChannelKind
                    && newNotifyChannel.Receivers.SequenceEqual(oldNotifyChannel.Receivers)));

            // Kept as a materialized list, because the loop below removes entries once they have
            // been used to update an old channel.
            var nonMatchingNewChannelsJson = newChannelsList.Where(newNotifyChannel =>
                    !analyticsDto.Channels.Any(oldNotifyChannel => oldNotifyChannel.ChannelKind == newNotifyChannel.Kind
                    && oldNotifyChannel.Receivers.SequenceEqual(newNotifyChannel.Receivers)))
                .Select(channel => channel.NotifyJSON())
                .ToList();

            // Among the unmatched old channels, this keeps those whose stored JSON equals no new
            // channel of the same kind.
            var outdatedOldChannels = nonMatchingOldChannels.Where(oldNotifyChannel =>
                    !newChannelsList.Any(newNotifyChannel => newNotifyChannel.Kind == oldNotifyChannel.ChannelKind
                    && newNotifyChannel.NotifyJSON().Equals(oldNotifyChannel.ChannelJSON)))
                .ToList();

            foreach (var channelDB in outdatedOldChannels)
            {
                // Takes the first unused new channel with the same "kind". With several of one
                // kind, they pair with old channels in list order.
                var updatedChannel = nonMatchingNewChannelsJson.FirstOrDefault(ch =>
                    ch.ContainsKey("kind") && ch["kind"] is string kind && kind == channelDB.ChannelKind);
                if (updatedChannel is null)
                {
                    analyticsDto.Channels.Remove(channelDB);
                    changed = true;
                    continue;
                }
                // "kind" lives in ChannelKind, not in ChannelJSON, so it is removed before the
                // rest goes through ChannelInfo. This mutates the dictionary, and removing it from
                // the list below keeps it from also becoming a new row.
                updatedChannel.Remove("kind");
                var channelInfo = ChannelInfo.Deserialize(System.Text.Json.JsonSerializer.Serialize(updatedChannel)
                    ?? throw new InvalidOperationException($"Failed to serialize updated channel information for trigger {triggerId}."));
                channelDB.ChannelJSON = channelInfo.Serialize();
                changed = true;
                nonMatchingNewChannelsJson.Remove(updatedChannel);
            }

            var newChannels = nonMatchingNewChannelsJson.Select(newNotifyChannel =>
            {
                // A new channel without a string "kind" throws instead of going to the reporter,
                // so the request fails as an exception.
                if (!newNotifyChannel.ContainsKey("kind") || newNotifyChannel["kind"] is not string channelTypeName)
                    throw new InvalidOperationException($"Notification channel on update of AnalyticsEventTrigger is invalid, " +
                        $"Channel must contains [kind] with string, but not present in {newNotifyChannel} with types: " +
                        $"{string.Join(", ", newNotifyChannel.Select(obj => obj.Value))}");
                newNotifyChannel.Remove("kind");
                var channelInfo = ChannelInfo.Deserialize(System.Text.Json.JsonSerializer.Serialize(newNotifyChannel)
                    ?? throw new InvalidOperationException($"Failed to serialize updated channel information for trigger {triggerId}."));

                return new ChannelsDTO()
                {
                    TriggerId = triggerId.InternalId,
                    ChannelKind = channelTypeName,
                    ChannelJSON = channelInfo.Serialize()
                };
            });

            analyticsDto.Channels.AddRange(newChannels);
        }

        // Nothing is written to the database unless some step above marked a change.
        if (changed)
            await updateContext.SaveChangesAsync(cancellationToken);

        return Convert(analyticsDto, ConvertToIdentityOrNull(analyticsDto.ToDoList), reporter);
    }
#endif

    /// <summary>
    /// Removal only detaches the trigger: a null GroupId is what ProcessMarkedAsRemoved later picks
    /// up for deletion, and the group filter here means a trigger already detached counts as not
    /// found.
    /// </summary>
    public async Task<bool> TryRemoveAnalyticsTriggerFromGroupAsync(
        ConfigGroupId groupId,
        TriggerId triggerId,
        ITriggerOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        await using var deleteContext = GetContext();
        var dto = await deleteContext.EventsHandlingTriggers
            .FirstOrDefaultAsync(dto => dto.Id == triggerId.InternalId && dto.GroupId != null, cancellationToken);

        if (dto == null)
        {
            reporter.TriggerNotFound(triggerId);
            return false;
        }

        // The to-do link is cleared too, so the trigger's row no longer refers to the list.
        dto.ToDoListId = null;
        dto.GroupId = null;
        // Saved before the channel delete. ExecuteDeleteAsync runs straight against the database
        // outside the change tracker, and the two steps share no transaction, so a failed channel
        // delete leaves the trigger already detached.
        await deleteContext.SaveChangesAsync(cancellationToken);

        await deleteContext.EventsHandlingTriggersChannels
            .Where(c => c.TriggerId == triggerId.InternalId)
            .ExecuteDeleteAsync(cancellationToken);

        ConfigGroupTriggersChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// Lists every trigger, those detached from their group and waiting for removal included.
    /// Non-analytics rows are still reported as Analytics, with a suffix marking the
    /// configuration as faulty.
    /// </summary>
    public async Task<IReadOnlyList<TriggerIdentity>?> TryGetAllTriggersAsync(
        IRepositoryReporter reporter,
        CancellationToken cancellationToken)
    {
        await using var readContext = GetContext();
        var dTOs = await readContext.EventsHandlingTriggers
            .AsNoTracking()
            .ToArrayAsync(cancellationToken);

        return dTOs.Select(
            dto =>
            {
                if (dto is AnalyticsEventTriggerDTO analyticsDto)
                    return new TriggerIdentity(new(analyticsDto.Id), analyticsDto.Name, TriggerIdentity.TriggerKind.Analytics);
                else
                {
                    return new(new(dto.Id), dto.Name + " (конфигурация сбойная)", TriggerIdentity.TriggerKind.Analytics);
                }
            }
        ).ToArray();
    }

    public async Task<IReadOnlyList<ToDoListIdentity>?> TryGetToDoListsNamesAsync(IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        await using var readContext = GetContext();
        return await GetToDoListsNamesInternal(readContext, cancellationToken);
    }

    public async Task<ToDoList?> TryGetToDoListAsync(
        ToDoListId toDoListId,
        IToDoListReadOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        await using var readContext = GetContext();
        var dto = await readContext.EventsHandlingToDoLists
            .AsNoTracking()
            .Where(l => l.Id == toDoListId.InternalId)
            .FirstOrDefaultAsync(cancellationToken);

        if (dto == null)
        {
            reporter.ToDoListNotFound(toDoListId);
            return null;
        }

        return Convert(dto);
    }

    public async Task<ToDoList?> TryAddToDoListAsync(
        string name,
        IReadOnlyList<string> actions,
        IToDoListWriteOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            reporter.InvalidToDoListName(name);
            return null;
        }

        // Actions are stored as one newline-joined string. For example, ["Call", "Check"] becomes
        // "Call\nCheck", and an empty list becomes "".
        var dto = new ToDoListDTO(name, string.Join('\n', actions));

        await using var writeContext = GetContext();
        await writeContext.EventsHandlingToDoLists.AddAsync(dto, cancellationToken);
        await writeContext.SaveChangesAsync(cancellationToken);
        return Convert(dto);
    }

    public async Task<ToDoList?> TryUpdateToDoListAsync(
        ToDoListId toDoListId,
        string? name,
        IReadOnlyList<string>? actions,
        IToDoListWriteOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        await using var updateContext = GetContext();
        var dto = await updateContext.EventsHandlingToDoLists
            .Where(l => l.Id == toDoListId.InternalId)
            .FirstOrDefaultAsync(cancellationToken);

        if (dto == null)
        {
            reporter.ToDoListNotFound(toDoListId);
            return null;
        }

        // A null name keeps the current one. A blank name is rejected before anything is changed.
        if (name != null)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                reporter.InvalidToDoListName(name);
                return null;
            }

            if (dto.Name != name)
            {
                dto.Name = name;
            }
        }

        if (actions != null)
        {
            var joinedActions = string.Join('\n', actions);
            if (dto.Actions != joinedActions)
            {
                dto.Actions = joinedActions;
            }
        }

        // Always called. When no property changed, EF Core has nothing to write.
        await updateContext.SaveChangesAsync(cancellationToken);

        return Convert(dto);
    }

    public async Task<bool> TryRemoveToDoListAsync(
        ToDoListId toDoListId,
        IRemoveToDoListReporter reporter,
        CancellationToken cancellationToken)
    {
        try
        {
            await using var deleteContext = GetContext();
            // Triggers are unlinked first so the list row can be deleted. Both statements run
            // immediately and without a shared transaction, so the unlinking stays even if the
            // delete then fails.
            await deleteContext.EventsHandlingTriggers
                .Where(t => t.ToDoListId == toDoListId.InternalId)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(c => c.ToDoListId, (Guid?)null),
                    cancellationToken);
            await deleteContext.EventsHandlingToDoLists
                .Where(l => l.Id == toDoListId.InternalId)
                .ExecuteDeleteAsync(cancellationToken);
        }
        catch (Exception exception)
        {
            // A foreign-key violation returns false without a report. Any other failure is passed
            // to the reporter.
            if (CheckForeignKeyViolation(exception))
                return false;
            else
            {
                reporter.UnknownError(exception);
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Deletes every trigger with a null GroupId one row at a time, so one failing row does not
    /// stop the others. A foreign-key violation leaves that row in place for a later pass, and
    /// nothing is reported for it.
    /// </summary>
    public async Task ProcessMarkedAsRemoved(IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        await using var deleteContext = GetContext();
        var idToDelete = await deleteContext.EventsHandlingTriggers.Where(t => t.GroupId == null)
            .Select(t => t.Id).ToArrayAsync(cancellationToken);

        foreach (var id in idToDelete)
        {
            try
            {
                await deleteContext.EventsHandlingTriggers.Where(t => t.Id == id)
                .ExecuteDeleteAsync(cancellationToken);
            }
            catch (Exception exception)
            {
                if (!CheckForeignKeyViolation(exception))
                    reporter.UnknownError(exception);
                // Нарушение внешнего ключа - нормальное поведение, потому можно не обрабатывать далее.
            }
        }
    }

    // ------------------------ Работа с БД -------------------------- \\

    private static Task<ToDoListIdentity[]> GetToDoListsNamesInternal(DBContext readContext, CancellationToken cancellationToken)
    {
        return readContext.EventsHandlingToDoLists.Select(dto => new ToDoListIdentity(new ToDoListId(dto.Id), dto.Name)).ToArrayAsync(cancellationToken);
    }

    private async Task<ToDoListDTO?> TryGetToDoListInternalAsync(
        DBContext context,
        ToDoListId toDoListId,
        IToDoListReadOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        if (toDoListId.InternalId == Guid.Empty)
            return null;

        var dto = await context.EventsHandlingToDoLists
            .Where(l => l.Id == toDoListId.InternalId)
            .FirstOrDefaultAsync(cancellationToken);

        if (dto == null)
        {
            reporter.ToDoListNotFound(toDoListId);
            return null;
        }

        return dto;
    }

    // --------------------- Конвертация ---------------------- \\

    private static ConfigGroup Convert(EventsHandlingConfigGroupDTO dto, IReadOnlyList<ToDoListIdentity> toDoLists, IRepositoryReporter reporter)
    {
        return new ConfigGroup(
            new ConfigGroupId(dto.Id),
            dto.Name,
            dto.Roles.Order(Comparer<RoleEntryDTO>.Create((x, y) => dto.RolesOrder.IndexOf(x.RoleId).CompareTo(dto.RolesOrder.IndexOf(y.RoleId))))
                .Select(Convert).ToList(),
            dto.Triggers.Select(t => Convert(t, toDoLists.FirstOrDefault(l => l.Id.InternalId == t.ToDoListId), reporter)).ToList()
        );
    }

    private static RoleEntry Convert(RoleEntryDTO dto, int index)
    {
        return new RoleEntry(
            new RoleId(dto.RoleId),
            (byte)index,
            new EscalateTimes(
                dto.LowSeverityEscalateTime.ToTimeSpan(),
                dto.MediumSeverityEscalateTime.ToTimeSpan(),
                dto.HighSeverityEscalateTime.ToTimeSpan(),
                dto.CriticalSeverityEscalateTime.ToTimeSpan()));
    }
}
