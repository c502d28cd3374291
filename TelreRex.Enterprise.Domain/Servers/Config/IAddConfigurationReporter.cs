/*
 * Reporter for adding a server configuration: repository errors, decode errors and an entry that
 * already exists.
 */
using TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Domain.Servers.Config;

public interface IAddConfigurationReporter : IRepositoryReporter, IGuardantDecodeErrorReporter
{
    void ConfigurationAlreadyExist();
}
