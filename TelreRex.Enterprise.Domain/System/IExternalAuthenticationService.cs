/*
 * Checks a user name and password, gives only a bool and reports through the login reporter.
 */
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Domain.System;

public interface IExternalAuthenticationService
{
    Task<bool> TryAuthenticateAsync(UserName name, string password, IUserLoginReporter reporter,
        CancellationToken cancellationToken);
}
