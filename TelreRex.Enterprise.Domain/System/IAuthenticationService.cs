/*
 * Authenticates enterprise users by name and password, fetches them by id or by name, and tells
 * whether a user is the external service or an admin.
 */
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Domain.System;

public interface IAuthenticationService
{
    /// <summary>
    /// Id used for the external service, checked by IsExternalService.
    /// </summary>
    UserId ExternalServiceId { get; }

    bool IsExternalService(UserId userId);

    bool IsAdmin(UserId userId);
    
    bool IsAdmin(UserName userName);

    /// <summary>
    /// A null result means authentication did not succeed.
    /// </summary>
    Task<AuthenticatedUser<EnterpriseRoles>?> TryAuthenticateAsync(UserName name, string password, 
        IUserLoginReporter reporter, CancellationToken cancellationToken);

    Task<AuthenticatedUser<EnterpriseRoles>?> TryGetUserByIdAsync(UserId userId, IUserOperationReporter reporter,
        CancellationToken cancellationToken);

    Task<AuthenticatedUser<EnterpriseRoles>?> TryGetUserByNameAsync(UserName userName,
        IUserOperationReporter reporter, CancellationToken cancellationToken);
}
