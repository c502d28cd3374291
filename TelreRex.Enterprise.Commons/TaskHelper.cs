namespace TelreRex.Enterprise.Commons;

/// <summary>
/// Starts work on the thread pool so that it never throws into the caller: cancellation ends it
/// quietly (or through onCanceled), any other exception is written to the trace and dropped.
/// </summary>
public static class TaskHelper
{
    public static Task SafeRunTask(Action action, Action onCanceled, CancellationToken cancellationToken)
    {
        return SafeRunTask(_ =>
        {
            action();
            return Task.CompletedTask;
        }, onCanceled, cancellationToken);
    }

    public static Task SafeRunTask(Func<Task> action, CancellationToken cancellationToken)
    {
        return SafeRunTask(_ => action(), () => { }, cancellationToken);
    }

    public static Task SafeRunTask(Func<CancellationToken, Task> action, CancellationToken cancellationToken)
    {
        return SafeRunTask(action, () => { }, cancellationToken);
    }

    private static Task SafeRunTask(Func<CancellationToken, Task> action, Action onCanceled, CancellationToken cancellationToken)
    {
        return Task.Run(async () =>
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                await action(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                onCanceled();
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError(e.ToString());
            }
        }, CancellationToken.None);
    }
}
