/*
 * Gives the local time, and timers that call an action with a time.
 */
namespace TelreRex.Enterprise.Domain.System;

public interface ILocalTimeService
{
    DateTime GetOwnTime();

    IDisposable CreateTimer(TimeSpan interval, Action<DateTime> action);
}
