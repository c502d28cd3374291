namespace TelreRex.Enterprise.SDK.Core;

/// <summary>
/// Outcome of an operation that returns no value: success, or the list of errors.
/// </summary>
public record WebOperationResult(bool Success, IReadOnlyList<string> Errors)
{
    public static WebOperationResult OnSuccess() => new(true, []);

    public static WebOperationResult OnFailure(IReadOnlyList<string> errors) => new(false, errors);
}

/// <summary>
/// Outcome of an operation that returns a value: the value on success, the list of errors otherwise.
/// </summary>
public record WebRequiredResult<T>(bool Success, T? Result, IReadOnlyList<string> Errors)
{
    public static WebRequiredResult<T> OnSuccess(T result) => new(true, result, []);

    public static WebRequiredResult<T> OnFailure(IReadOnlyList<string> errors) => new(false, default, errors);
}
