/*
 * Disposable logger for a failure to get the connected clients.
 */
namespace TelreRex.Enterprise.Domain.Servers.Connection;

public interface IConnectedUsersWatcherLogger : IDisposable
{
    void GetConnectedClientsError(Exception exception);
}
