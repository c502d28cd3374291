/*
 * Reports failed approve or refuse sends, where the approve exception is optional, and traces a
 * successful approve.
 */
namespace TelreRex.Enterprise.Domain.Servers.Connection;

public interface ISendApproveReporter : IDisposable
{
    void SendApproveError(Exception? exception = null);

    void SendRefuseError(Exception exception);

    void TraceSendApproveSuccess();
}
