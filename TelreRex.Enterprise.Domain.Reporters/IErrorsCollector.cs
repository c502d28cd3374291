/*
 * Collects error messages with codes and records operation cancellation.
 */
namespace TelreRex.Enterprise.Domain.Reporters;

public interface IErrorsCollector
{
    bool IsOperationCanceled { get; }

    void OperationCanceled();

    void Add(string error, int code = 0);
}
