using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace TelreRex.Enterprise.Commons;

/// <summary>
/// The last errors reported for each id. CopyFrom replaces what was kept for that id, and
/// TryGetAll gives them as one text, one error a line.
/// </summary>
public sealed class ErrorsContainer<TId> where TId : notnull
{
    private readonly ConcurrentDictionary<TId, IReadOnlyList<string>> _errors = new();

    public void CopyFrom(TId id, IReadOnlyList<string> errors)
    {
        _errors[id] = errors.ToArray();
    }

    public bool TryGetAll(TId id, [NotNullWhen(true)] out string? errors)
    {
        if (_errors.TryGetValue(id, out var list) && list.Count > 0)
        {
            errors = string.Join(Environment.NewLine, list);
            return true;
        }

        errors = null;
        return false;
    }

    public void RemoveErrors(TId id)
    {
        _errors.TryRemove(id, out _);
    }
}
