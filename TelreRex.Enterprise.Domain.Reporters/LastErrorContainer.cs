/*
 * Error collector that keeps only the latest message: each Add overwrites it and ignores code, so
 * after Add("a"), Add("b") GetErrors returns only "b".
 */
namespace TelreRex.Enterprise.Domain.Reporters;

public sealed class LastErrorContainer : IErrorsCollector
{
    private string? _lastError;

    public bool HasErrors => _lastError != null;

    public IReadOnlyList<string> GetErrors() => _lastError == null ? Array.Empty<string>() : [_lastError];

    public bool IsOperationCanceled { get; private set; }

    public void OperationCanceled() => IsOperationCanceled = true;

    public void Add(string error, int code = 0) => _lastError = error;
}
