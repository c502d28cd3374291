/*
 * Reporter for per-server configuration operations: repository errors, decode errors and a missing
 * server.
 */
using TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Domain.Servers.Config;

public interface IServerConfigurationReporter : IRepositoryReporter, IGuardantDecodeErrorReporter
{
    void ServerNotFound();
}
