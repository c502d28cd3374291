using System.Reflection;
using AdStorage;
using AdStorage.AdRepository;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.UsersConfig;
using Xunit;

namespace TelreRex.Enterprise.Tests.AdStorage;

/// <summary>
/// AdUsersRepository on the LDAP directory stand-in, seeded from AdStorage/ldap/seed.ldif.
/// Each test that writes uses a port of its own, so it starts from a fresh copy of the seed.
/// </summary>
public class AdUsersRepositoryTests
{
    /// <summary>
    /// These ids are compared with what the directory returns, so they have to match the entries in
    /// the seed file.
    /// </summary>
    private static readonly UserId Ivan = new(Guid.Parse("5b7a9c1e-4d3f-4e2a-8b1c-9d0e1f2a3b05"));
    private static readonly UserGroupId Operators = new(Guid.Parse("2f4e6d8c-1a3b-4c5d-9e8f-7a6b5c4d3e04"));
    private static readonly UserGroupId Supervisors = new(Guid.Parse("3e5f7a9b-2c4d-4e6f-8a0b-1c2d3e4f5a07"));
    private static readonly RoleId VideoOperators = new(Guid.Parse("1a2b3c4d-5e6f-4a7b-8c9d-0e1f2a3b4c10"));
    private static readonly VideoServerId SeededServer = VideoServerId.Parse("A1B2C3D4E5F60718293A4B5C6D7E8F90");

    /// <summary>
    /// Reporters whose recorders are discarded through out _ are never inspected. Only the port and
    /// the root DN vary between tests.
    /// </summary>
    private static Task<AdUsersRepository> CreateAsync(int port, string root = "DC=telrerex,DC=local")
    {
        // The variable is process-wide, and setting it on every call keeps each test independent
        // of the order the tests run in.
        Environment.SetEnvironmentVariable("LDAP_STANDIN_LDIF", Path.Combine(AppContext.BaseDirectory, "AdStorage", "seed.ldif"));
        var configuration = DomainConfiguration.Create("127.0.0.1", port, "svc-telrerex", "Svc-Pass-1", "TELREREX",
            root, string.Empty);
        return AdUsersRepository.CreateAsync(configuration, LDAPAttributesNames.CreateForAD(), TimeSpan.FromMinutes(5),
            Recorder.Create<IUserGroupOperationReporter>(out _), Recorder.Create<ILdapLogger>(out _));
    }

    [Fact]
    public async Task UsersGroupsAndRolesAreReadAsATree()
    {
        // The move test below also uses 10389: its move is refused and, by its own assertions,
        // changes nothing.
        using var repository = await CreateAsync(10389);
        var reporter = Recorder.Create<IMoveUserToGroupReporter>(out _);

        // A null parent asks for the top level: no group, no users and four groups. The names are
        // sorted before comparison, so the order the repository returns them in does not matter.
        var root = await repository.GetTreeItemAsync(null, reporter, default);
        Assert.Null(root.Group);
        Assert.Empty(root.Users);
        Assert.Equal(new[] { "Operators", "Roles", "Supervisors", "Users" }, root.Groups.Select(g => g.Name).Order());

        // The disabled account is left out of its group.
        var operators = await repository.GetTreeItemAsync(Operators, reporter, default);
        // Assert.Single makes the test fail if any other user of the group is returned, not only
        // the one expected.
        var user = Assert.Single(operators.Users);
        Assert.Equal(new UserIdentity(Ivan, new UserName("TELREREX", "ipetrov")), user.UserIdentity);
        Assert.Equal("operator", user.Properties.ProfileName);

        // A match comes back nested: the group is the result item and the user is its only child.
        var found = Assert.Single(await repository.GetUsersByNameAsync("petr", reporter, default));
        Assert.Equal("Operators", Assert.IsType<Group>(found.Item).Name);
        Assert.Equal(Ivan, Assert.IsType<User>(Assert.Single(found.Children!).Item).UserIdentity.Id);

        // Ivan has one direct role, and that role's full info lists him as its only user and has
        // one child role.
        var roles = await repository.TryGetDirectRolesForUserAsync(Ivan, reporter, default);
        Assert.Equal("Video Operators", Assert.Single(roles!).Identity.Name);
        var role = await repository.TryGetRoleFullInfoAsync(VideoOperators, Recorder.Create<IRoleOperationReporter>(out _), default);
        Assert.Equal(Ivan, Assert.Single(role!.Users).Id);
        Assert.Equal("Shift Leaders", Assert.Single(role.ChildRoles).Name);
    }

    [Fact]
    public async Task UsersAreFoundByNameUnderARootWrittenInOtherLetterCase()
    {
        // The same root with its attribute names and values in other letter case must give the
        // same search result.
        using var repository = await CreateAsync(10389, "dc=TELREREX,dc=LOCAL");

        var found = Assert.Single(await repository.GetUsersByNameAsync("petr", Recorder.Create<IMoveUserToGroupReporter>(out _), default));
        Assert.Equal("Operators", Assert.IsType<Group>(found.Item).Name);
        Assert.Equal(Ivan, Assert.IsType<User>(Assert.Single(found.Children!).Item).UserIdentity.Id);
    }

    [Fact]
    public async Task UserIsAuthenticatedOrRefused()
    {
        using var repository = await CreateAsync(10390);

        // An empty domain in the UserName still authenticates Ivan.
        var identity = await repository.TryAuthenticateAsync(new UserName(string.Empty, "ipetrov"), "Ivan-Pass-1",
            Recorder.Create<IUserLoginReporter>(out _), default);
        Assert.Equal(Ivan, identity!.Id);

        // Three refusals: a wrong password, the osmirnova login with its password, and an unknown
        // login. All of them must be reported through InvalidPassword, so the reporter does not
        // tell these cases apart.
        foreach (var (login, password) in new[] { ("ipetrov", "wrong"), ("osmirnova", "Olga-Pass-1"), ("nobody", "x") })
        {
            var refused = await repository.TryAuthenticateAsync(new UserName("TELREREX", login), password,
                Recorder.Create<IUserLoginReporter>(out var recorder), default);
            Assert.Null(refused);
            Assert.Contains(nameof(IUserLoginReporter.InvalidPassword), recorder.Calls);
        }
    }

    [Fact]
    public async Task RoleVideoServerPermissionsAreWrittenAndReadBack()
    {
        // One reporter serves every call in this test; its recorder is not inspected.
        var reporter = Recorder.Create<IServerPermissionsOperationReporter>(out _);
        var newServer = new VideoServerId(Guid.NewGuid());
        // Worked values: one channel, an access level of 5 and a TxLimit of 2048, all checked
        // again after the reload.
        var permissions = new ServerPermissions(new Permissions(true, true, false, false), new Permissions(true, false, false, false),
            [new ChannelPermissions(true, false, true, false, new Permissions(true, false, false, false))], new AccessLevel(5), 2048u);

        using (var repository = await CreateAsync(10391))
        {
            // These expected values come from the seed file: access level 3, two channels that
            // both may play the archive, and audio connect on the second channel.
            var seeded = await repository.TryGetServerPermissionsAsync(VideoOperators, SeededServer, reporter, default);
            Assert.Equal(new AccessLevel(3), seeded!.AccessLevelForEvents);
            Assert.Equal([true, true], seeded.Channels.Select(c => c.CanPlayArchive));
            Assert.True(seeded.Channels[1].AudioPermissions.CanConnect);

            // The update callback ignores the current value and always returns the new
            // permissions. RemoveServerForAllRolesAsync returns the roles that held the seeded
            // server, here VideoOperators only.
            Assert.True(await repository.TryAddOrUpdateServerPermissionsAsync(VideoOperators, newServer, _ => permissions, reporter, default));
            Assert.Equal([VideoOperators], await repository.RemoveServerForAllRolesAsync(SeededServer, reporter, default));
        }

        // A second repository has empty caches, so it reads what the directory now holds.
        using (var repository = await CreateAsync(10391))
        {
            // Read back field by field. TryGetVideoServersAsync then lists only the new server,
            // which also shows the seeded one is gone.
            var read = await repository.TryGetServerPermissionsAsync(VideoOperators, newServer, reporter, default);
            Assert.Equal(permissions.Server, read!.Server);
            Assert.Equal(permissions.Log, read.Log);
            Assert.Equal(permissions.Channels, read.Channels);
            Assert.Equal((permissions.AccessLevelForEvents, permissions.TxLimit), (read.AccessLevelForEvents, read.TxLimit));
            Assert.Equal([newServer], await repository.TryGetVideoServersAsync(VideoOperators, Recorder.Create<IRoleOperationReporter>(out _), default));
        }
    }

    [Fact]
    public async Task RoleLocalSecurityIsWrittenAndReadBackWithTheRoleFullInfo()
    {
        // Five flags in the local security settings, read back whole through the role's full info.
        var localSecurity = new SubjectLocalSecurity(true, false, true, false, false);
        using (var repository = await CreateAsync(10392))
        {
            // Only the local security part of the properties request is set; its other two values
            // are null.
            Assert.True(await repository.TryUpdateRolePropertiesAsync(VideoOperators,
                new RolePropertiesUpdateRequest("Video Operators", new SubjectPropertiesUpdateRequest(null, null, localSecurity)),
                Recorder.Create<ICreateOrUpdateRoleReporter>(out _), default));
        }

        // A second repository has empty caches, so it reads what the directory now holds.
        using (var repository = await CreateAsync(10392))
        {
            var role = await repository.TryGetRoleFullInfoAsync(VideoOperators, Recorder.Create<IRoleOperationReporter>(out _), default);
            Assert.Equal(localSecurity, role!.Description.Properties.LocalSecurity);
        }
    }

    [Fact]
    public async Task MovingUserToAnotherGroupIsRefusedByTheDirectoryStorage()
    {
        using var repository = await CreateAsync(10389);
        var reporter = Recorder.Create<IMoveUserToGroupReporter>(out var recorder);

        // A refused move returns false and reports NotImplemented, and Ivan is still the single
        // user of Operators afterwards.
        Assert.False(await repository.TryMoveUserToGroupAsync(Ivan, Supervisors, reporter, default));
        Assert.Contains(nameof(IMoveUserToGroupReporter.NotImplemented), recorder.Calls);
        Assert.Equal(Ivan, Assert.Single((await repository.GetTreeItemAsync(Operators, reporter, default)).Users).UserIdentity.Id);
    }

    /// <summary>
    /// A reporter of any interface that records the names of the methods called on it.
    /// </summary>
    public class Recorder : DispatchProxy
    {
        /// <summary>
        /// The list is filled under a lock, because a proxy can be called from several threads at
        /// once.
        /// </summary>
        public List<string> Calls { get; } = new();

        /// <summary>
        /// DispatchProxy.Create returns an object that both implements T and derives from Recorder.
        /// The cast through object exposes its Calls list to the test.
        /// </summary>
        public static T Create<T>(out Recorder recorder) where T : class
        {
            var proxy = DispatchProxy.Create<T, Recorder>();
            recorder = (Recorder)(object)proxy;
            return proxy;
        }

        /// <summary>
        /// Every call is only recorded; no real work is done.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            lock (Calls)
            {
                Calls.Add(targetMethod!.Name);
            }

            var type = targetMethod.ReturnType;
            // Value types get their default (a bool method returns false), while void and
            // reference-type methods, Task included, get null.
            return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }
    }
}
