/*
 * Looks up, lists, reads, saves and removes client profiles through the file storage, and resolves
 * a user's profile name from the user and then the user's roles. Saving and removal don't trust
 * the storage calls alone: each ends by listing the storage again through ExistsAsync and reports
 * success from what the listing shows.
 */
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.App.Services;

/// <summary>
/// Client application profiles kept as files named by the profile, in the profiles storage. A user
/// gets the profile named in the user's own properties, else the one of the first role found with
/// a profile (the user's roles, each followed through the roles it is a member of).
/// </summary>
public class UsersProfilesRepository : IUsersProfilesRepository
{
	private readonly IFilesStorage _filesStorage;
	private readonly IUsersRepository _usersRepository;
	private readonly IRolesRepository _rolesRepository;

	public UsersProfilesRepository(IFilesStorage filesStorage, IUsersRepository usersRepository, IRolesRepository rolesRepository)
	{
		_filesStorage = filesStorage;
		_usersRepository = usersRepository;
		_rolesRepository = rolesRepository;
	}

	public async Task<string> TryGetProfileNameForUser(UserId userId, ISearchAllRolesForUserReporter reporter, CancellationToken cancellationToken)
	{
		var user = await _usersRepository.TryGetUserByIdAsync(userId, reporter, cancellationToken);
		if (user is null)
		{
			return null;
		}

		// An empty profile name counts as unset, so the search falls through to the roles.
		if (!string.IsNullOrEmpty(user.Properties.ProfileName))
		{
			return user.Properties.ProfileName;
		}

		var search = await _rolesRepository.RolesBreadthFirstSearch(userId,
			role => !string.IsNullOrEmpty(role.Properties.ProfileName), reporter, cancellationToken);
		// FoundedRole is null when no role in the search has a profile name, and the method then
		// returns null.
		return search.FoundedRole?.Properties.ProfileName;
	}

	/// <summary>
	/// "*" passed as the file name matches every file, giving all profile names.
	/// </summary>
	public Task<IReadOnlyList<string>> GetProfilesNames(IFileOperationReporter reporter, CancellationToken cancellationToken) =>
		_filesStorage.EnumerateFilesAsync("*", reporter, cancellationToken);

	public Task<byte[]> TryGetAppProfileBytes(string profileName, IFileOperationReporter reporter, CancellationToken cancellationToken) =>
		_filesStorage.ReadAllBytesAsync(profileName, reporter, cancellationToken);

	public async Task<bool> SaveProfileAsync(string name, byte[] data, IFileOperationReporter reporter, CancellationToken cancellationToken)
	{
		await _filesStorage.WriteAllBytesAsync(name, data, reporter, cancellationToken);
		// Success is judged by the file showing up afterwards, not by the write call.
		return await ExistsAsync(name, reporter, cancellationToken);
	}

	public async Task<bool> RemoveProfileAsync(string name, IFileOperationReporter reporter, CancellationToken cancellationToken)
	{
		// A missing profile is reported as FileNotFound and removal is not attempted.
		if (!await ExistsAsync(name, reporter, cancellationToken))
		{
			reporter.FileNotFound(name);
			return false;
		}

		await _filesStorage.RemoveAsync(name, reporter, cancellationToken);
		return !await ExistsAsync(name, reporter, cancellationToken);
	}

	private async Task<bool> ExistsAsync(string name, IFileOperationReporter reporter, CancellationToken cancellationToken) =>
		(await _filesStorage.EnumerateFilesAsync(name, reporter, cancellationToken)).Contains(name);
}
