using Microsoft.AspNetCore.Mvc;

using TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Api.Infrastructure;

internal class ErrorsList : IErrorsCollector
{
    public ErrorsList(int maxLength = 16)
    {
        _maxLength = maxLength;
        _errors = new(1);
    }

    public bool HasErrors => _errors.Count > 0;

    public IReadOnlyList<string> GetErrors()
        => _errors;

    public ActionResult BuildResult(int code = 0)
    {
        // Errors produce a problem result only when the operation was not canceled; the explicit
        // code wins over the last status code, and zero means "not given".
        if (_errors.Count > 0 && !IsOperationCanceled)
        {
            return ErrorsFactory.ActionResult(_errors, code != 0 ? code : _lastStatusCode);
        }

        // A canceled operation that collected errors returns an empty result, while having no
        // errors at all returns 204 No Content.
        return _errors.Count > 0 ? new EmptyResult() : new NoContentResult();
    }

    public bool IsOperationCanceled { get; private set; }

    public void OperationCanceled()
        => IsOperationCanceled = true;

    /// <summary>
    /// A nonzero code of the latest Add replaces the earlier one, and the list keeps only the
    /// newest maxLength entries, so the oldest are dropped first.
    /// </summary>
    public void Add(string error, int code = 0)
    {
        _errors.Add(error);

        if (code != 0) _lastStatusCode = code;

        while (_errors.Count > _maxLength) _errors.RemoveAt(0);
    }

    private int _maxLength;
    private readonly List<string> _errors;
    private int _lastStatusCode;
}
