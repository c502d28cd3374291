/*
 * Reporter for a server login: configuration and token errors, plus a bad password or a bad key
 * length.
 */
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;

namespace TelreRex.Enterprise.Domain.Servers.Connection;

public interface IServerLoginReporter : IServerConfigurationReporter, ICreateTokenReporter
{
    void InvalidPassword();

    void InvalidKeyLength();
}
