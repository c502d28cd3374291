using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.System;

namespace TelreRex.Enterprise.Services.System;

/// <summary>
/// Gives a server's own time through the handler of the watcher that knows the server.
/// </summary>
public delegate bool TryGetServerTimeHandler<in T>(T serverId, out DateTime serverTime);

/// <summary>
/// Own time and timers from one clock, and servers' time from the watcher that keeps their offsets.
/// </summary>
public sealed class TimesService<T>(Func<DateTime> getTime, TryGetServerTimeHandler<T> tryGetServerTime)
    : ITimesService<T>
    where T : IServerId
{
    public DateTime GetOwnTime() => getTime();

    public bool TryGetServerTime(T serverId, out DateTime serverTime) => tryGetServerTime(serverId, out serverTime);

    /// <summary>
    /// The first tick comes one interval after the call.
    /// </summary>
    public IDisposable CreateTimer(TimeSpan interval, Action<DateTime> action) =>
        new Timer(_ => action(getTime()), null, interval, interval);
}
