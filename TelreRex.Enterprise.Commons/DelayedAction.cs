namespace TelreRex.Enterprise.Commons;

/// <summary>
/// Runs an action once, a delay after the last Reset. Each Reset pushes the run back by the whole
/// delay, so the action runs only after a quiet period; the action may call Reset to run again.
/// </summary>
public sealed class DelayedAction : IDisposable
{
    private readonly Action<DelayedAction> _action;
    private readonly TimeSpan _delay;
    private readonly Timer _timer;
    private readonly object _syncRoot = new();
    private bool _isDisposed;

    public DelayedAction(Action<DelayedAction> action, TimeSpan delay)
    {
        _action = action;
        _delay = delay;
        _timer = new Timer(_ => Run(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    public void Reset()
    {
        lock (_syncRoot)
        {
            if (!_isDisposed)
            {
                _timer.Change(_delay, Timeout.InfiniteTimeSpan);
            }
        }
    }

    private void Run()
    {
        lock (_syncRoot)
        {
            if (_isDisposed)
            {
                return;
            }
        }

        try
        {
            _action(this);
        }
        catch (Exception e)
        {
            System.Diagnostics.Trace.TraceError(e.ToString());
        }
    }

    public void Dispose()
    {
        lock (_syncRoot)
        {
            _isDisposed = true;
            _timer.Dispose();
        }
    }
}

/// <summary>
/// Gathers calls: the first Invoke starts the delay, later calls within it only replace the
/// argument, and when the delay ends the action runs once with the last argument given.
/// </summary>
public sealed class DelayedAction<T> : IDisposable
{
    private readonly Action<DelayedAction<T>, T> _action;
    private readonly TimeSpan _delay;
    private readonly Timer _timer;
    private readonly object _syncRoot = new();
    private T _argument = default!;
    private bool _isPending;
    private bool _isDisposed;

    public DelayedAction(Action<DelayedAction<T>, T> action, TimeSpan delay)
    {
        _action = action;
        _delay = delay;
        _timer = new Timer(_ => Run(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    public void Invoke(T argument)
    {
        lock (_syncRoot)
        {
            if (_isDisposed)
            {
                return;
            }

            _argument = argument;
            if (!_isPending)
            {
                _isPending = true;
                _timer.Change(_delay, Timeout.InfiniteTimeSpan);
            }
        }
    }

    private void Run()
    {
        T argument;
        lock (_syncRoot)
        {
            if (_isDisposed || !_isPending)
            {
                return;
            }

            _isPending = false;
            argument = _argument;
            _argument = default!;
        }

        try
        {
            _action(this, argument);
        }
        catch (Exception e)
        {
            System.Diagnostics.Trace.TraceError(e.ToString());
        }
    }

    public void Dispose()
    {
        lock (_syncRoot)
        {
            _isDisposed = true;
            _timer.Dispose();
        }
    }
}
