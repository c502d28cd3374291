/*
 * These tests run the role graph walks against an in-memory IRolesRepository built with
 * DispatchProxy. Each test registers roles in a dictionary and links them through MemberOf
 * (parents) or ChildRoles, often in cycles. It then checks which roles or users a walk returns, in
 * what order. Proxy also supplies the reporters, whose calls return default values.
 */
using System.Reflection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using Xunit;

namespace TelreRex.Enterprise.Tests.Domain;

/// <summary>
/// The role graph walks of RoleHelper over a repository that knows a few roles.
/// </summary>
public class RolesGraphTests
{
    /// <summary>
    /// All five restrictions are off. Composing no roles is expected to give exactly this.
    /// </summary>
    private static readonly SubjectLocalSecurity NoRestrictions = new(false, false, false, false, false);

    private readonly Dictionary<RoleId, RoleGraphEntry> _roles = new();
    private readonly List<RoleDescription> _directRoles = new();
    private readonly IRolesRepository _repository;

    /// <summary>
    /// Only the three reads the walks need are answered, from _roles and _directRoles; an unknown
    /// role id gives null. Any other repository call throws NotSupportedException, so a walk that
    /// needs more fails the test.
    /// </summary>
    public RolesGraphTests() => _repository = Proxy<IRolesRepository>.Create((method, args) => method.Name switch
    {
        nameof(IRolesRepository.TryGetDirectRolesForUserAsync) => Task.FromResult<IReadOnlyList<RoleDescription>>(_directRoles),
        nameof(IRolesRepository.TryGetRoleAsync) => Task.FromResult(_roles.GetValueOrDefault((RoleId)args[0]!)?.Description),
        nameof(IRolesRepository.TryGetRoleFullInfoAsync) => Task.FromResult(_roles.GetValueOrDefault((RoleId)args[0]!)),
        _ => throw new NotSupportedException(method.Name),
    });

    /// <summary>
    /// Parents given here must already be registered. Links that close a cycle are added afterwards
    /// with SetMemberOf or SetChildren.
    /// </summary>
    private RoleIdentity Role(string name, IReadOnlyList<UserIdentity>? users = null, SubjectLocalSecurity? security = null,
        params RoleIdentity[] memberOf)
    {
        var identity = new RoleIdentity(new RoleId(Guid.NewGuid()), name);
        _roles[identity.Id] = new RoleGraphEntry(
            new RoleDescription(identity, new SubjectProperties("", false, security ?? NoRestrictions), memberOf),
            users ?? [], []);
        return identity;
    }

    /// <summary>
    /// The entry is replaced through with-expressions on the records rather than changed in place.
    /// </summary>
    private void SetMemberOf(RoleIdentity role, params RoleIdentity[] memberOf) =>
        _roles[role.Id] = _roles[role.Id] with { Description = _roles[role.Id].Description with { MemberOf = memberOf } };

    private void SetChildren(RoleIdentity role, params RoleIdentity[] children) =>
        _roles[role.Id] = _roles[role.Id] with { ChildRoles = children };

    [Fact]
    public async Task AllRolesForUser_TakesEveryParentOnce_ThroughCycles_AndKeepsUnreadableOnes()
    {
        // This role is never registered, so TryGetRoleAsync returns null for it; the walk is still
        // expected to list it.
        var unreadable = new RoleIdentity(new RoleId(Guid.NewGuid()), "gone");
        var d = Role("D");
        var c = Role("C");
        var a = Role("A", memberOf: c);
        var b = Role("B", memberOf: c);
        // This makes C a parent of A and B and makes A a parent of C, a cycle. The expected order
        // is direct roles a and b, then c, then C's other parents d and unreadable, with a not
        // repeated.
        SetMemberOf(c, a, d, unreadable);
        _directRoles.AddRange([_roles[a.Id].Description, _roles[b.Id].Description]);

        var result = await _repository.TryGetAllRolesForUserAsync(new UserId(Guid.NewGuid()),
            Proxy<ISearchAllRolesForUserReporter>.Create(), CancellationToken.None);

        Assert.Equal([a, b, c, d, unreadable], result);
    }

    [Fact]
    public async Task BreadthFirstSearch_StopsAtTheFirstMatch_AndVisitsEachRoleOnce()
    {
        var d = Role("D");
        var c = Role("C", memberOf: d);
        var a = Role("A", memberOf: c);
        // D's parent is A, which closes the loop A, C, D, A.
        SetMemberOf(d, a);
        _directRoles.Add(_roles[a.Id].Description);
        var reporter = Proxy<ISearchAllRolesForUserReporter>.Create();

        var found = await _repository.RolesBreadthFirstSearch(new UserId(Guid.NewGuid()), r => r.Identity == c, reporter,
            CancellationToken.None);
        // The search stops at C, so D is never processed. With no match, every role is visited
        // once, and the loop back to A adds nothing.
        Assert.Equal(c, found.FoundedRole.Identity);
        Assert.Equal([a, c], found.ProcessedRoles.Select(r => r.Identity));

        var notFound = await _repository.RolesBreadthFirstSearch(new UserId(Guid.NewGuid()), _ => false, reporter,
            CancellationToken.None);
        Assert.Null(notFound.FoundedRole);
        Assert.Equal([a, c, d], notFound.ProcessedRoles.Select(r => r.Identity));
    }

    [Fact]
    public async Task AllUsersForRole_CollectsChildRolesUsers_OncePerUserId()
    {
        var first = new UserIdentity(new UserId(Guid.NewGuid()), UserName.Parse("first"));
        var second = new UserIdentity(new UserId(Guid.NewGuid()), UserName.Parse("second"));
        var third = new UserIdentity(new UserId(Guid.NewGuid()), UserName.Parse("third"));
        var parent = Role("parent", [first, second]);
        // second appears again in the child under another name. Users are kept once per id, so
        // three are expected, and the parent-child cycle must still end.
        var child = Role("child", [second with { UserName = UserName.Parse("renamed") }, third]);
        SetChildren(parent, child);
        SetChildren(child, parent);

        var users = await _repository.GetAllUsersForRoleAsync(parent.Id, Proxy<IRolesOperationReporter>.Create(),
            CancellationToken.None);

        // Both sides are sorted by Guid, because the order of users isn't part of the check.
        Assert.Equal(new[] { first.Id, second.Id, third.Id }.OrderBy(id => id.InternalId), users!.Select(u => u.Id).OrderBy(id => id.InternalId));
    }

    [Fact]
    public async Task ComposedLocalSecurity_JoinsRestrictions_AndIsUnrestrictedWithoutRoles()
    {
        var watermark = Role("watermark", security: NoRestrictions with { PutWatermark = true });
        var noExport = Role("noExport", security: NoRestrictions with { ForbidArchiveExport = true });
        var reporter = Proxy<IRolesOperationReporter>.Create();

        // The middle id is unknown and is expected to be skipped. The two known roles'
        // restrictions are joined into one record with both set.
        var composed = await _repository.GetComposedLocalSecurityOrDefaultAsync(
            [watermark.Id, new RoleId(Guid.NewGuid()), noExport.Id], reporter, CancellationToken.None);
        Assert.Equal(NoRestrictions with { PutWatermark = true, ForbidArchiveExport = true }, composed);

        Assert.Equal(NoRestrictions, await _repository.GetComposedLocalSecurityOrDefaultAsync([], reporter, CancellationToken.None));
    }
}

/// <summary>
/// An interface whose calls go to a handler; with no handler every call returns the default.
/// </summary>
public class Proxy<T> : DispatchProxy where T : class
{
    private Func<MethodInfo, object?[], object?> _handler = null!;

    public static T Create(Func<MethodInfo, object?[], object?>? handler = null)
    {
        // DispatchProxy.Create returns the proxy typed as T, so a cast through object reaches the
        // Proxy<T> instance to set its handler.
        var proxy = DispatchProxy.Create<T, Proxy<T>>();
        ((Proxy<T>)(object)proxy)._handler = handler ?? ((method, _) =>
            method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null);
        return proxy;
    }

    /// <summary>
    /// A null argument array reaches the handler as an empty one.
    /// </summary>
    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => _handler(targetMethod!, args ?? []);
}
