using NodaTime;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;

namespace TelreRex.Enterprise.Storage.Entities.EventsHandling;

/// <summary>
/// One step of a handled alarm's history; each kind of step is its own subtype in one table.
/// </summary>
public abstract class HistoryActionBaseDTO
{
    /// <summary>
    /// Key is long; the database assigns it on insert.
    /// </summary>
    public long Id { get; set; }

    public Guid HistoryEntryId { get; set; }

    public HandlingEventHistoryDTO HistoryEntry { get; set; } = null!;

    public LocalDateTime TimeStamp { get; set; }

    /// <summary>
    /// Null for steps taken without an operator, such as release on expiry and escalation, whose
    /// factories pass none.
    /// </summary>
    public Guid? OperatorId { get; set; }

    public string? Comment { get; set; }

    /// <summary>
    /// Converts with DateTimeKind.Unspecified; no time zone is applied.
    /// </summary>
    protected DateTime Time => TimeStamp.ToDateTimeUnspecified();

    /// <summary>
    /// A null operator becomes a UserId over Guid.Empty, so the domain objects always get a UserId.
    /// </summary>
    protected UserId Operator => new(OperatorId ?? Guid.Empty);

    public abstract HistoryActionBase ToDomainObject();

    /// <summary>
    /// This is the shared factory for every subtype. It links the step to its history entry by id
    /// only and leaves HistoryEntry unset, so that entry must already exist when the step is saved.
    /// </summary>
    protected static T Create<T>(HandlingEventId eventId, LocalDateTime timeStamp, UserId? @operator = null,
        string? comment = null) where T : HistoryActionBaseDTO, new() =>
        new() { HistoryEntryId = eventId.InternalId, TimeStamp = timeStamp, OperatorId = @operator?.InternalId, Comment = comment };
}

public class EventMarkedAsFalseActionDTO : HistoryActionBaseDTO
{
    public static EventMarkedAsFalseActionDTO Create(HandlingEventId eventId, LocalDateTime timeStamp, UserId @operator, string comment) =>
        Create<EventMarkedAsFalseActionDTO>(eventId, timeStamp, @operator, comment);

    /// <summary>
    /// A null comment reaches the domain as an empty string. The same holds for the other commented
    /// steps.
    /// </summary>
    public override HistoryActionBase ToDomainObject() => new EventMarkedAsFalseAction(Time, Operator, Comment ?? string.Empty);
}

public class EventMarkedAsDoubleActionDTO : HistoryActionBaseDTO
{
    public static EventMarkedAsDoubleActionDTO Create(HandlingEventId eventId, LocalDateTime timeStamp, UserId @operator, string comment) =>
        Create<EventMarkedAsDoubleActionDTO>(eventId, timeStamp, @operator, comment);

    public override HistoryActionBase ToDomainObject() => new EventMarkedAsDoubleAction(Time, Operator, Comment ?? string.Empty);
}

public class EventCapturedActionDTO : HistoryActionBaseDTO
{
    /// <summary>
    /// The operator is optional here, unlike the other operator steps; a null becomes Guid.Empty on
    /// read.
    /// </summary>
    public static EventCapturedActionDTO Create(HandlingEventId eventId, LocalDateTime timeStamp, UserId? @operator) =>
        Create<EventCapturedActionDTO>(eventId, timeStamp, @operator);

    public override HistoryActionBase ToDomainObject() => new EventCapturedAction(Time, Operator);
}

public class EventReleasedActionDTO : HistoryActionBaseDTO
{
    public static EventReleasedActionDTO Create(HandlingEventId eventId, LocalDateTime timeStamp, UserId @operator, string comment) =>
        Create<EventReleasedActionDTO>(eventId, timeStamp, @operator, comment);

    public override HistoryActionBase ToDomainObject() => new EventReleasedAction(Time, Operator, Comment ?? string.Empty);
}

public class EventProcessingActionDTO : HistoryActionBaseDTO
{
    public static EventProcessingActionDTO Create(HandlingEventId eventId, LocalDateTime timeStamp, UserId @operator, string comment) =>
        Create<EventProcessingActionDTO>(eventId, timeStamp, @operator, comment);

    public override HistoryActionBase ToDomainObject() => new EventProcessingAction(Time, Operator, Comment ?? string.Empty);
}

public class EventHandledActionDTO : HistoryActionBaseDTO
{
    public static EventHandledActionDTO Create(HandlingEventId eventId, LocalDateTime timeStamp, UserId @operator, string comment) =>
        Create<EventHandledActionDTO>(eventId, timeStamp, @operator, comment);

    public override HistoryActionBase ToDomainObject() => new EventHandledAction(Time, Operator, Comment ?? string.Empty);
}

public class EventReleasedBecauseOfExpiredActionDTO : HistoryActionBaseDTO
{
    /// <summary>
    /// A system step, with neither operator nor comment; only the time reaches the domain.
    /// </summary>
    public static EventReleasedBecauseOfExpiredActionDTO Create(HandlingEventId eventId, LocalDateTime timeStamp) =>
        Create<EventReleasedBecauseOfExpiredActionDTO>(eventId, timeStamp);

    public override HistoryActionBase ToDomainObject() => new EventReleasedBecauseOfExpiredAction(Time);
}

public class EventEscalatedActionDTO : HistoryActionBaseDTO
{
    /// <summary>
    /// A system step like the expiry release; it stores only the time.
    /// </summary>
    public static EventEscalatedActionDTO Create(HandlingEventId eventId, LocalDateTime timeStamp) =>
        Create<EventEscalatedActionDTO>(eventId, timeStamp);

    public override HistoryActionBase ToDomainObject() => new EventEscalatedAction(Time);
}
