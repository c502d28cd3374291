namespace TelreRex.Enterprise.Domain.Shared.EventsHandling;

/// <summary>
/// Arguments of an analytics event; each event kind has its own type.
/// </summary>
public interface IEventArgs
{
}

/// <summary>
/// One event received from a server's channel.
/// </summary>
public record AnalyticsEvent<TServerId>(
    AnalyticsEventId Id,
    DateTime TimeStamp,
    ChannelId<TServerId> ChannelId,
    AnalyticsEventKind EventKind,
    IEventArgs EventArgs) where TServerId : IServerId;

/// <summary>
/// Id and name of a trigger, with the kind of events it reacts to.
/// </summary>
public record TriggerIdentity(TriggerId Id, string Name, TriggerIdentity.TriggerKind Kind = TriggerIdentity.TriggerKind.Analytics)
{
    public enum TriggerKind
    {
        Analytics,
    }
}

/// <summary>
/// Escalation time of an unhandled alarm for each severity.
/// </summary>
public record EscalateTimes(TimeSpan Low, TimeSpan Medium, TimeSpan High, TimeSpan Critical);
