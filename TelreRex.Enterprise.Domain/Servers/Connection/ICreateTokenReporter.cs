/*
 * Disposable reporter for an exception thrown while creating a token.
 */
namespace TelreRex.Enterprise.Domain.Servers.Connection;

public interface ICreateTokenReporter : IDisposable
{
    void CreateTokenError(Exception ex);
}
