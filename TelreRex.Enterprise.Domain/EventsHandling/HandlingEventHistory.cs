/*
 * Immutable history records for a handled event. An abstract base holds the id, timestamp,
 * trigger, severity and recorded actions. A generic record adds the source channel, the analytics
 * event id and kind, and typed event arguments, and passes the shared fields up to the base.
 */
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.Shared;
using System;
using System.Collections.Generic;

namespace TelreRex.Enterprise.Domain.EventsHandling;

public abstract record HandlingEventHistoryBase(HandlingEventId Id, DateTime TimeStamp, TriggerIdentity Trigger, HandlingEventSeverity TriggerSeverity, IReadOnlyList<HistoryActionBase> Actions);

/// <summary>
/// TServerId ties the channel id to a server id type, and TArgs keeps the event arguments strongly
/// typed.
/// </summary>
public record HandlingEventHistory<
    TServerId,
    TArgs
>(HandlingEventId Id, DateTime TimeStamp, ChannelId<TServerId> ChannelId, AnalyticsEventId EventId, AnalyticsEventKind EventKind, TArgs EventArgs, TriggerIdentity Trigger, HandlingEventSeverity TriggerSeverity, IReadOnlyList<HistoryActionBase> Actions)
    : HandlingEventHistoryBase(Id, TimeStamp, Trigger, TriggerSeverity, Actions) where TServerId : IServerId where TArgs: IEventArgs;
