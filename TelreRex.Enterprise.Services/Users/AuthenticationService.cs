/*
 * Authenticates users and looks them up by id or name. One built-in admin account is answered from
 * memory, built from the constructor arguments. Every other name or id goes to the users
 * repository, and a found user is returned with the User role.
 */
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.System;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Services.Users;

public class AuthenticationService(
    IUsersRepository usersRepository,
    UserId adminId,
    UserName adminName,
    string adminPassword) : IAuthenticationService
{
    private readonly AuthenticatedUser<EnterpriseRoles> _admin = new(new(adminId, adminName), EnterpriseRoles.Admin);
    /// <summary>
    /// A fresh id is generated when each instance is created, so it differs on every construction.
    /// </summary>
    public UserId ExternalServiceId { get; } = new(Guid.NewGuid());

    public async Task<AuthenticatedUser<EnterpriseRoles>?> TryAuthenticateAsync(UserName name, string password, IUserLoginReporter reporter, CancellationToken cancellationToken)
    {
        // Login matches the admin name with IsApproximatelyEqual, while IsAdmin(UserName) compares
        // with ==, so the two checks may disagree for some names.
        if (name.IsApproximatelyEqual(_admin.Identity.UserName))
        {
            if(password == adminPassword)
                return _admin;

            // A wrong admin password is reported and ends the attempt without falling through to
            // the repository, so no repository user can log in under a name matching the admin's.
            reporter.InvalidPassword();

            return null;
        }

        var userIdentity = await usersRepository.TryAuthenticateAsync(name, password, reporter, cancellationToken);

        return userIdentity == null ? null : new (userIdentity, EnterpriseRoles.User);
    }

    public async Task<AuthenticatedUser<EnterpriseRoles>?> TryGetUserByIdAsync(UserId userId, IUserOperationReporter reporter, CancellationToken cancellationToken)
    {
        if (IsAdmin(userId))
            return _admin;

        var userDescription = await usersRepository.TryGetUserByIdAsync(userId, reporter, cancellationToken);

        return userDescription == null ? null : new (userDescription.UserIdentity, EnterpriseRoles.User);
    }

    public async Task<AuthenticatedUser<EnterpriseRoles>?> TryGetUserByNameAsync(UserName userName, IUserOperationReporter reporter, CancellationToken cancellationToken)
    {
        if (IsAdmin(userName))
            return _admin;

        var userDescription = await usersRepository.TryGetUserByNameAsync(userName, reporter, cancellationToken);

        return userDescription == null ? null : new(userDescription.UserIdentity, EnterpriseRoles.User);
    }

    public bool IsAdmin(UserId userId) => userId == _admin.Identity.Id;

    public bool IsAdmin(UserName userName) => userName == _admin.Identity.UserName;

    public bool IsExternalService(UserId userId) => userId == ExternalServiceId;
}
