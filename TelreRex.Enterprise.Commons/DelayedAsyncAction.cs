namespace TelreRex.Enterprise.Commons;

/// <summary>
/// The asynchronous form of DelayedAction&lt;T&gt;: the first Invoke starts the delay, later calls
/// replace the argument, and the action runs once with the last one. Calls made while the action
/// runs start a new delay after it ends, so two runs never overlap. DisposeAsync cancels the token
/// given to the action and waits for a running action to end.
/// </summary>
public sealed class DelayedAsyncAction<T> : IAsyncDisposable
{
    private readonly Func<DelayedAsyncAction<T>, T, CancellationToken, Task> _action;
    private readonly TimeSpan _delay;
    private readonly Timer _timer;
    private readonly CancellationTokenSource _lifeTime = new();
    private readonly object _syncRoot = new();
    private T _argument = default!;
    private bool _isPending;
    private bool _isRunning;
    private bool _isDisposed;
    private Task _running = Task.CompletedTask;

    public DelayedAsyncAction(Func<DelayedAsyncAction<T>, T, CancellationToken, Task> action, TimeSpan delay)
    {
        _action = action;
        _delay = delay;
        _timer = new Timer(_ => Run(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    public void Invoke(T argument = default!)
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
                if (!_isRunning)
                {
                    _timer.Change(_delay, Timeout.InfiniteTimeSpan);
                }
            }
        }
    }

    private void Run()
    {
        T argument;
        lock (_syncRoot)
        {
            if (_isDisposed || !_isPending || _isRunning)
            {
                return;
            }

            _isPending = false;
            _isRunning = true;
            argument = _argument;
            _argument = default!;
            _running = RunAsync(argument);
        }
    }

    private async Task RunAsync(T argument)
    {
        try
        {
            await Task.Yield();
            await _action(this, argument, _lifeTime.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            System.Diagnostics.Trace.TraceError(e.ToString());
        }
        finally
        {
            lock (_syncRoot)
            {
                _isRunning = false;
                if (_isPending && !_isDisposed)
                {
                    _timer.Change(_delay, Timeout.InfiniteTimeSpan);
                }
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        Task running;
        lock (_syncRoot)
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            _timer.Dispose();
            _lifeTime.Cancel();
            running = _running;
        }

        await running;
        _lifeTime.Dispose();
    }
}
