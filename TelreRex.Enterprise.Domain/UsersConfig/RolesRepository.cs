/*
 * Extension methods on IRolesRepository walk the role graph: they collect every role a user
 * reaches through MemberOf links, search those roles until a predicate matches, gather users of a
 * role and its child roles, and fold local security settings across roles. Each walk is a
 * recursive local function that shares one visited collection through the recursion, so a role
 * reached twice or through a cycle is expanded only once. Loops stop taking items once
 * cancellation is requested, so results may be partial. Repository calls get a
 * RoleOperationReporterWrapper tagged with the role id being processed.
 */
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace TelreRex.Enterprise.Domain.UsersConfig;

public static class RoleHelper
{
	/// <summary>
	/// ProcessedRoles holds roles in visit order; when a match is found it is the last entry.
	/// </summary>
	public record RolesSearchResult(RoleDescription FoundedRole, IReadOnlyList<RoleDescription> ProcessedRoles);

	/// <summary>
	/// Compares users by Id alone, so the same user reached through several roles is stored once in
	/// the HashSet.
	/// </summary>
	private sealed class UserIdentityEqualityComparerById : IEqualityComparer<UserIdentity>
	{
		public bool Equals(UserIdentity x, UserIdentity y)
		{
			if (ReferenceEquals(x, y)) return true;
			if (ReferenceEquals(x, null)) return false;
			if (ReferenceEquals(y, null)) return false;
			return x.Id.Equals(y.Id);
		}

		public int GetHashCode(UserIdentity obj) => obj.Id.GetHashCode();
	}

	public static async Task<IReadOnlyList<RoleIdentity>?> TryGetAllRolesForUserAsync(this IRolesRepository repository,
		UserId userId, ISearchAllRolesForUserReporter reporter, CancellationToken cancellationToken)
	{
		var roots = await repository.TryGetDirectRolesForUserAsync(userId, reporter, cancellationToken);
		if (roots is null)
		{
			return null;
		}

		// Direct roles are seeded first, so a direct role that also appears as a parent is not
		// added again.
		var result = new List<RoleIdentity>(roots.Select(r => r.Identity));
		foreach (var role in roots.TakeWhile(_ => !cancellationToken.IsCancellationRequested))
		{
			var singleRoleReporter = new RoleOperationReporterWrapper(role.Identity.Id, reporter);
			await Traverse(result, repository, role, singleRoleReporter, cancellationToken);
		}

		return result;

		static async Task Traverse(List<RoleIdentity> result, IRolesRepository repository, RoleDescription role,
			IRoleOperationReporter reporter, CancellationToken cancellationToken)
		{
			foreach (var parentRole in role.MemberOf.TakeWhile(r => !cancellationToken.IsCancellationRequested))
			{
				// The parent is added before it is fetched, which stops recursion on cycles; the
				// check is a linear scan of result.
				if (!result.Any(r => r.Id == parentRole.Id))
				{
					result.Add(parentRole);
					// If the fetch returns null, the parent stays in the result but its own
					// parents are not explored.
					var fullRole = await repository.TryGetRoleAsync(parentRole.Id, reporter, cancellationToken);
					if (fullRole is not null)
					{
						await Traverse(result, repository, fullRole, reporter, cancellationToken);
					}
				}
			}
		}
	}

	public static async Task<RolesSearchResult> RolesBreadthFirstSearch(this IRolesRepository repository, UserId userId,
		Func<RoleDescription, bool> isFound, ISearchAllRolesForUserReporter reporter, CancellationToken cancellationToken)
	{
		var roots = await repository.TryGetDirectRolesForUserAsync(userId, reporter, cancellationToken);
		if (roots is null)
		{
			return new(null, Array.Empty<RoleDescription>());
		}

		var processedRoles = new List<RoleDescription>(roots.Count);
		foreach (var role in roots.TakeWhile(_ => !cancellationToken.IsCancellationRequested))
		{
			var singleRoleReporter = new RoleOperationReporterWrapper(role.Identity.Id, reporter);
			var founded = await Traverse(role, processedRoles, isFound, repository, singleRoleReporter, cancellationToken);
			if (founded is not null)
			{
				return new(founded, processedRoles);
			}
		}

		return new(null, processedRoles);

		static async Task<RoleDescription?> Traverse(RoleDescription role, List<RoleDescription> processedRoles,
			Func<RoleDescription, bool> isFound, IRolesRepository repository, IRoleOperationReporter reporter,
			CancellationToken cancellationToken)
		{
			var roleId = role.Identity.Id;
			// Visited check runs before the predicate, so each role is tested once; if roots A and
			// B are both members of C, C is tested under A and skipped under B.
			if (processedRoles.Any(r => r.Identity.Id == roleId))
			{
				return null;
			}
			processedRoles.Add(role);
			if (isFound(role))
			{
				return role;
			}

			// Despite the method name, each parent is searched fully before the next sibling, so
			// the order is depth-first.
			foreach (var (id, _) in role.MemberOf.TakeWhile(_ => !cancellationToken.IsCancellationRequested))
			{
				var childRole = await repository.TryGetRoleAsync(id, reporter, cancellationToken);
				if (childRole is not null)
				{
					var founded = await Traverse(childRole, processedRoles, isFound, repository, reporter, cancellationToken);
					if (founded is not null)
					{
						return founded;
					}
				}
			}

			return null;
		}
	}

	public static async Task<IReadOnlyList<UserIdentity>?> GetAllUsersForRoleAsync(this IRolesRepository repository, RoleId roleId,
		IRolesOperationReporter reporter, CancellationToken cancellationToken)
	{
		// The comparer keyed on Id removes duplicate users before the list is built.
		var result = new HashSet<UserIdentity>(new UserIdentityEqualityComparerById());
		var processedRoles = new List<RoleIdentity>();
		await Traverse(roleId, result, processedRoles, repository, reporter, cancellationToken);
		return result.ToList();

		static async Task Traverse(RoleId roleId, HashSet<UserIdentity> result, List<RoleIdentity> processedRoles,
			IRolesRepository repository, IRolesOperationReporter reporter, CancellationToken cancellationToken)
		{
			var roleReporter = new RoleOperationReporterWrapper(roleId, reporter);
			// A role that cannot be fetched ends this branch and is not marked as processed.
			var role = await repository.TryGetRoleFullInfoAsync(roleId, roleReporter, cancellationToken);
			if (role is null)
			{
				return;
			}

			foreach (var user in role.Users)
			{
				result.Add(user);
			}
			// Marked after its users are collected but before its children, so a child list
			// pointing back to this role does not recurse.
			processedRoles.Add(role.Description.Identity);

			foreach (var subRole in role.ChildRoles.TakeWhile(_ => !cancellationToken.IsCancellationRequested))
			{
				if (!processedRoles.Contains(subRole))
				{
					await Traverse(subRole.Id, result, processedRoles, repository, reporter, cancellationToken);
				}
			}
		}
	}

	public static async Task<SubjectLocalSecurity?> GetComposedLocalSecurityOrDefaultAsync(this IRolesRepository repository,
		IEnumerable<RoleId> roleIds, IRolesOperationReporter reporter, CancellationToken cancellationToken)
	{
		SubjectLocalSecurity? result = null;
		foreach (var roleId in roleIds.TakeWhile(_ => !cancellationToken.IsCancellationRequested))
		{
			var roleReporter = new RoleOperationReporterWrapper(roleId, reporter);
			var role = await repository.TryGetRoleAsync(roleId, roleReporter, cancellationToken);
			if (role is not null)
			{
				var currentRoleLocalSecurity = role.Properties.LocalSecurity;
				// The first role found supplies the starting value; each later one is merged in
				// with Compose, and roles that cannot be fetched are skipped.
				result = result is null ? currentRoleLocalSecurity : SubjectPropertiesHelper.Compose(result, currentRoleLocalSecurity);
			}
		}

		// When no role was found, all flags are false, matching Default.
		return result ?? new SubjectLocalSecurity(false, false, false, false, false);
	}
}

/// <summary>
/// Default has all five flags false.
/// </summary>
public record SubjectLocalSecurity
(
	bool PutWatermark,
	bool ForbidSnapshots,
	bool ForbidArchiveExport,
	bool ForbidReports,
	bool ForbidSettings
)
{
	/// <summary>
	/// No restriction set.
	/// </summary>
	public static SubjectLocalSecurity Default { get; } = new(false, false, false, false, false);
}
