
/*
 * Defines immutable notifications for changes in a handling event's state, all derived from one
 * abstract base that holds the event's identity, time, source, analytics data, severity, and
 * optional escalation and to-do list values. Subclasses differ only in what they add: most add an
 * operator and a free-text comment, EventCaptured adds an optional operator, and three add
 * nothing. The static extension class at the end builds each notification from a
 * NewEventDescription by copying its fields and using a caller-supplied time. Every property is
 * get-only, so nothing changes after construction.
 */
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using System;

namespace TelreRex.Enterprise.Domain.EventsHandling
{
	/// <summary>
	/// The constructor is protected, so instances exist only as one of the concrete subclasses
	/// below, and a consumer can tell what happened by the runtime type.
	/// </summary>
	public abstract class HandlingEventNotification
	{
		public HandlingEventId Id { get; }
		/// <summary>
		/// The factory methods fill this from their time argument rather than from the
		/// NewEventDescription, so it records when the notification was created, not a time the
		/// event already carried.
		/// </summary>
		public DateTime TimeStamp { get; }

		public SourceDescription Source { get; }

		public AnalyticsEventId EventId { get; }
		public AnalyticsEventKind EventKind { get; }
		public TriggerIdentity Trigger { get; }
		public HandlingEventSeverity Severity { get; }
		/// <summary>
		/// Nullable, and copied through unchanged from the event description by every factory
		/// method; the code here never derives or defaults it.
		/// </summary>
		public TimeSpan? EscalateTime { get; }
		/// <summary>
		/// Nullable like EscalateTime and copied as given; a null stays null in every subclass.
		/// </summary>
		public ToDoListId? ToDoListId { get; }

		/// <summary>
		/// Only assigns values and checks nothing, so any null reference passed for a
		/// reference-type argument ends up stored in the property.
		/// </summary>
		protected HandlingEventNotification(HandlingEventId id, DateTime timeStamp, SourceDescription source, AnalyticsEventId eventId, AnalyticsEventKind eventKind, TriggerIdentity trigger, HandlingEventSeverity severity, TimeSpan? escalateTime, ToDoListId? toDoListId)
		{
			Id = id;
			TimeStamp = timeStamp;

			Source = source;

			EventId = eventId;
			EventKind = eventKind;
			Trigger = trigger;
			Severity = severity;
			EscalateTime = escalateTime;
			ToDoListId = toDoListId;
		}
	}

	public class EventMarkedAsFalse : HandlingEventNotification
	{
		/// <summary>
		/// Required (non-nullable) for this notification, unlike the operator on EventCaptured.
		/// </summary>
		public UserIdentity Operator { get; }
		/// <summary>
		/// Stored as passed; an empty or null comment is not rejected here.
		/// </summary>
		public string OperatorComment { get; }

		public EventMarkedAsFalse(HandlingEventId id, DateTime timeStamp, SourceDescription source, AnalyticsEventId eventId, AnalyticsEventKind eventKind, TriggerIdentity trigger, HandlingEventSeverity severity, TimeSpan? escalateTime, ToDoListId? toDoListId, UserIdentity @operator, string operatorComment) : base(id, timeStamp, source, eventId, eventKind, trigger, severity, escalateTime, toDoListId)
		{
			Operator = @operator;
			OperatorComment = operatorComment;
		}
	}

	/// <summary>
	/// Same shape as EventMarkedAsFalse, with an operator and a comment; only the type tells the
	/// two apart.
	/// </summary>
	public class EventMarkedAsDouble : HandlingEventNotification
	{
		public UserIdentity Operator { get; }
		public string OperatorComment { get; }

		public EventMarkedAsDouble(HandlingEventId id, DateTime timeStamp, SourceDescription source, AnalyticsEventId eventId, AnalyticsEventKind eventKind, TriggerIdentity trigger, HandlingEventSeverity severity, TimeSpan? escalateTime, ToDoListId? toDoListId, UserIdentity @operator, string operatorComment) : base(id, timeStamp, source, eventId, eventKind, trigger, severity, escalateTime, toDoListId)
		{
			Operator = @operator;
			OperatorComment = operatorComment;
		}
	}

	public class EventCaptured : HandlingEventNotification
	{
		/// <summary>
		/// The only nullable operator among these notifications, so a capture can be recorded with
		/// no operator; EventCaptured also has no comment property.
		/// </summary>
		public UserIdentity? Operator { get; }

		public EventCaptured(HandlingEventId id, DateTime timeStamp, SourceDescription source, AnalyticsEventId eventId, AnalyticsEventKind eventKind, TriggerIdentity trigger, HandlingEventSeverity severity, TimeSpan? escalateTime, ToDoListId? toDoListId, UserIdentity ? @operator) : base(id, timeStamp, source, eventId, eventKind, trigger, severity, escalateTime, toDoListId)
		{
			Operator = @operator;
		}
	}

	/// <summary>
	/// Carries an operator and a comment like the other operator-driven notifications.
	/// </summary>
	public class EventReleased : HandlingEventNotification
	{
		public UserIdentity Operator { get; }
		public string OperatorComment { get; }

		public EventReleased(HandlingEventId id, DateTime timeStamp, SourceDescription source, AnalyticsEventId eventId, AnalyticsEventKind eventKind, TriggerIdentity trigger, HandlingEventSeverity severity, TimeSpan? escalateTime, ToDoListId? toDoListId, UserIdentity @operator, string operatorComment) : base(id, timeStamp, source, eventId, eventKind, trigger, severity, escalateTime, toDoListId)
		{
			Operator = @operator;
			OperatorComment = operatorComment;
		}
	}

	/// <summary>
	/// Same added fields as EventReleased; consumers tell them apart by type alone.
	/// </summary>
	public class EventProcessing : HandlingEventNotification
	{
		public UserIdentity Operator { get; }
		public string OperatorComment { get; }

		public EventProcessing(HandlingEventId id, DateTime timeStamp, SourceDescription source, AnalyticsEventId eventId, AnalyticsEventKind eventKind, TriggerIdentity trigger, HandlingEventSeverity severity, TimeSpan? escalateTime, ToDoListId? toDoListId, UserIdentity @operator, string operatorComment) : base(id, timeStamp, source, eventId, eventKind, trigger, severity, escalateTime, toDoListId)
		{
			Operator = @operator;
			OperatorComment = operatorComment;
		}
	}

	/// <summary>
	/// Carries the operator and comment supplied to the Handled factory method.
	/// </summary>
	public class EventHandled : HandlingEventNotification
	{
		public UserIdentity Operator { get; }
		public string OperatorComment { get; }

		public EventHandled(HandlingEventId id, DateTime timeStamp, SourceDescription source, AnalyticsEventId eventId, AnalyticsEventKind eventKind, TriggerIdentity trigger, HandlingEventSeverity severity, TimeSpan? escalateTime, ToDoListId? toDoListId, UserIdentity @operator, string operatorComment) : base(id, timeStamp, source, eventId, eventKind, trigger, severity, escalateTime, toDoListId)
		{
			Operator = @operator;
			OperatorComment = operatorComment;
		}
	}

	/// <summary>
	/// Adds no operator or comment, so it is built from the event description and a time only, as
	/// are EventEscalated and EventPushedOut.
	/// </summary>
	public class EventReleasedBecauseOfExpired : HandlingEventNotification
	{
		public EventReleasedBecauseOfExpired(HandlingEventId id, DateTime timeStamp, SourceDescription source, AnalyticsEventId eventId, AnalyticsEventKind eventKind, TriggerIdentity trigger, HandlingEventSeverity severity, TimeSpan? escalateTime, ToDoListId? toDoListId) : base(id, timeStamp, source, eventId, eventKind, trigger, severity, escalateTime, toDoListId)
		{
		}
	}

	public class EventEscalated : HandlingEventNotification
	{
		/// <summary>
		/// Only passes its arguments to the base constructor; it adds no members.
		/// </summary>
		public EventEscalated(HandlingEventId id, DateTime timeStamp, SourceDescription source, AnalyticsEventId eventId, AnalyticsEventKind eventKind, TriggerIdentity trigger, HandlingEventSeverity severity, TimeSpan? escalateTime, ToDoListId? toDoListId) : base(id, timeStamp, source, eventId, eventKind, trigger, severity, escalateTime, toDoListId)
		{
		}
	}

	public class EventPushedOut : HandlingEventNotification
	{
		/// <summary>
		/// Also only forwards to the base constructor; the type name is its only distinction.
		/// </summary>
		public EventPushedOut(HandlingEventId id, DateTime timeStamp, SourceDescription source, AnalyticsEventId eventId, AnalyticsEventKind eventKind, TriggerIdentity trigger, HandlingEventSeverity severity, TimeSpan? escalateTime, ToDoListId? toDoListId) : base(id, timeStamp, source, eventId, eventKind, trigger, severity, escalateTime, toDoListId)
		{
		}
	}

	public static class HandlingEventsNotificationsFactory
    {
        /// <summary>
        /// Target-typed new builds the return type; for example, Id, Source and Severity come from
        /// the description and TimeStamp comes from time.
        /// </summary>
        public static EventMarkedAsFalse MarkedAsFalse(this NewEventDescription @event, DateTime time, UserIdentity @operator, string operatorComment) => new(@event.Id, time, @event.Source, @event.EventId, @event.EventKind, @event.Trigger, @event.Severity, @event.EscalateTime, @event.ToDoListId, @operator, operatorComment);
        public static EventMarkedAsDouble MarkedAsDouble(this NewEventDescription @event, DateTime time, UserIdentity @operator, string operatorComment) => new(@event.Id, time, @event.Source, @event.EventId, @event.EventKind, @event.Trigger, @event.Severity, @event.EscalateTime, @event.ToDoListId, @operator, operatorComment);
        /// <summary>
        /// Passes the nullable operator straight through, so a null argument gives an EventCaptured
        /// whose Operator is null.
        /// </summary>
        public static EventCaptured Captured(this NewEventDescription @event, DateTime time, UserIdentity ?@operator) => new(@event.Id, time, @event.Source, @event.EventId, @event.EventKind, @event.Trigger, @event.Severity, @event.EscalateTime, @event.ToDoListId, @operator);
        public static EventReleased Released(this NewEventDescription @event, DateTime time, UserIdentity @operator, string operatorComment) => new(@event.Id, time, @event.Source, @event.EventId, @event.EventKind, @event.Trigger, @event.Severity, @event.EscalateTime, @event.ToDoListId, @operator, operatorComment);
		/// <summary>
		/// Same shape as Released and Handled, with the operator and comment placed after the nine
		/// copied base values.
		/// </summary>
		public static EventProcessing Processing(this NewEventDescription @event, DateTime time, UserIdentity @operator, string operatorComment) => new(@event.Id, time, @event.Source, @event.EventId, @event.EventKind, @event.Trigger, @event.Severity, @event.EscalateTime, @event.ToDoListId, @operator, operatorComment);
		public static EventHandled Handled(this NewEventDescription @event, DateTime time, UserIdentity @operator, string operatorComment) => new(@event.Id, time, @event.Source, @event.EventId, @event.EventKind, @event.Trigger, @event.Severity, @event.EscalateTime, @event.ToDoListId, @operator, operatorComment);
		/// <summary>
		/// Takes only a time, because this notification has no operator fields; Escalated and
		/// PushedOut below follow the same pattern.
		/// </summary>
		public static EventReleasedBecauseOfExpired ReleasedBecauseOfExpired(this NewEventDescription @event, DateTime time) => new(@event.Id, time, @event.Source, @event.EventId, @event.EventKind, @event.Trigger, @event.Severity, @event.EscalateTime, @event.ToDoListId);
		public static EventEscalated Escalated(this NewEventDescription @event, DateTime time) => new(@event.Id, time, @event.Source, @event.EventId, @event.EventKind, @event.Trigger, @event.Severity, @event.EscalateTime, @event.ToDoListId);
		/// <summary>
		/// Like the two methods above, it copies the description's fields and stamps the given
		/// time.
		/// </summary>
		public static EventPushedOut PushedOut(this NewEventDescription @event, DateTime time) => new(@event.Id, time, @event.Source, @event.EventId, @event.EventKind, @event.Trigger, @event.Severity, @event.EscalateTime, @event.ToDoListId);
	}
}
