/*
 * Reporter for an add-server request: no request found, or a wrong password.
 */
using TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Domain.Servers.Config;

public interface IAddServerRequestReporter : ICommonReporter
{
    void NoServersRequestFound();

    void InvalidPassword();
}
