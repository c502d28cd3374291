namespace TelreRex.Enterprise.Commons;

/// <summary>
/// Runs an action on a value when disposed, and, with the three-argument form, another one on
/// creation, so a lock or a scope can be taken in a using block. Only the first Dispose runs the
/// action.
/// </summary>
public sealed class DisposableToken<T> : IDisposable
{
    private readonly T _value;
    private Action<T>? _onDispose;

    public DisposableToken(T value, Action<T> onDispose)
    {
        _value = value;
        _onDispose = onDispose;
    }

    public DisposableToken(T value, Action<T> onCreate, Action<T> onDispose)
        : this(value, onDispose)
    {
        onCreate(value);
    }

    public void Dispose()
    {
        Interlocked.Exchange(ref _onDispose, null)?.Invoke(_value);
    }
}
