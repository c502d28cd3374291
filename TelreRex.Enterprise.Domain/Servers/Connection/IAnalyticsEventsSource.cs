/*
 * Disposable feed of analytics events: Apply sets a subscribe request, and the NewEvent event
 * delivers events.
 */
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;

namespace TelreRex.Enterprise.Domain.Servers.Connection;

public interface IAnalyticsEventsSource<TServerId> : IDisposable
    where TServerId : IServerId
{
    event Action<AnalyticsEvent<TServerId>> NewEvent;

    void Apply(EventsSubscribeRequest request);
}
