/*
 * Integration tests for StorageService against a real PostgreSQL server. StorageFixture drops the
 * dedicated database before InitAsync runs, and every test in the class then shares that one
 * StorageService, so each test uses new Guids or its own names to stay clear of the others' rows.
 * Each reporter is a DispatchProxy recorder whose list of call names lets a test check which
 * failure the storage reported, alongside the returned value. The last test passes the same
 * storage into EventsHandlingService, together with Fake collaborators, to check that stored
 * alarms are restored at start.
 */
using System.Reflection;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Services.EventsHandling;
using TelreRex.Enterprise.Storage;
using TelreRex.Enterprise.Tests.Services;
using Xunit;

namespace TelreRex.Enterprise.Tests.Storage;

/// <summary>
/// Makes a fresh database of its own and its schema through InitAsync.
/// </summary>
public sealed class StorageFixture : IAsyncLifetime
{
    /// <summary>
    /// Set in InitializeAsync. xUnit runs that before any test class instance receives the fixture.
    /// </summary>
    public StorageService Storage { get; private set; } = null!;

    /// <summary>
    /// Uses the same source as the setup-wizard test but overrides the database name, so the
    /// variable only chooses the server and the credentials.
    /// </summary>
    public NpgsqlConnectionStringBuilder Database { get; } = new(Environment.GetEnvironmentVariable("TELREREX_TEST_DB")
        ?? "Host=127.0.0.1;Port=55432;Username=postgres;Database=telrerex_tests") { Database = "telrerex_storage_tests" };

    public async Task InitializeAsync()
    {
        // Connects to the maintenance database "postgres" because PostgreSQL cannot drop the
        // database a session is connected to.
        await using (var connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(Database.ConnectionString) { Database = "postgres" }.ConnectionString))
        {
            await connection.OpenAsync();
            // FORCE ends any sessions still attached to the old test database, which would
            // otherwise block the drop.
            await new NpgsqlCommand("DROP DATABASE IF EXISTS telrerex_storage_tests WITH (FORCE)", connection).ExecuteNonQueryAsync();
        }

        // Port is read from the builder, so if the connection string omits it, Npgsql's default
        // 5432 is used.
        var configuration = new DataBaseConfiguration
        {
            Host = Database.Host!, Port = Database.Port, User = Database.Username!, Password = Database.Password,
            DataBaseName = Database.Database!,
        };
        Storage = new StorageService(configuration, Guardant.GuardantService.Instance, NullLoggerFactory.Instance);
        await Storage.InitAsync();
    }

    /// <summary>
    /// Nothing is removed after the run. The database stays until the next InitializeAsync drops
    /// it.
    /// </summary>
    public Task DisposeAsync() => Task.CompletedTask;
}

/// <summary>
/// The fixture parameter stays captured so that the encryption test can open its own connection to
/// the same database.
/// </summary>
public class StorageTests(StorageFixture fixture) : IClassFixture<StorageFixture>
{
    /// <summary>
    /// A single StorageService serves every test in the class. Tests may run in any order, so none
    /// may depend on rows written by another.
    /// </summary>
    private readonly StorageService _storage = fixture.Storage;

    /// <summary>
    /// A reporter of any kind that records the names of the calls made to it.
    /// </summary>
    public class Recorder : DispatchProxy
    {
        /// <summary>
        /// Each Reporter call creates a new recorder, so a list holds only the calls from the one
        /// operation it was passed to.
        /// </summary>
        public List<string> Calls { get; } = [];

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            Calls.Add(method!.Name);
            // The tests only read the recorded names, so every method returns null.
            return null;
        }
    }

    /// <summary>
    /// Creates a recorder proxy that implements T and returns its call list through out. A test
    /// passes the reporter and then asserts, for example,
    /// Contains(nameof(IUserLoginReporter.InvalidPassword), calls).
    /// </summary>
    private static T Reporter<T>(out List<string> calls) where T : class
    {
        T reporter = DispatchProxy.Create<T, Recorder>();
        // At runtime the proxy is a subclass of Recorder, so casting through object reaches its
        // Calls list.
        calls = ((Recorder)(object)reporter).Calls;
        return reporter;
    }

    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task User_IsAddedFoundAuthenticatedAndRemoved()
    {
        var name = new UserName(string.Empty, "operator1");
        // A successful add returns the new user. A failure returns null and states the reason on
        // the reporter, as the duplicate below shows.
        var added = await _storage.TryAddUserAsync(name, "secret", null, "profile", Reporter<ICreateOrUpdateUserReporter>(out _), None);
        Assert.NotNull(added);

        // The same name with a different password is still refused: name uniqueness alone decides.
        var duplicate = await _storage.TryAddUserAsync(name, "other", null, null, Reporter<ICreateOrUpdateUserReporter>(out var duplicateCalls), None);
        Assert.Null(duplicate);
        Assert.Contains(nameof(ICreateOrUpdateUserReporter.UserWithTheSameNameAlreadyExist), duplicateCalls);

        var found = await _storage.TryGetUserByNameAsync(name, Reporter<IUserOperationReporter>(out _), None);
        Assert.Equal(added.UserIdentity, found?.UserIdentity);

        var identity = await _storage.TryAuthenticateAsync(name, "secret", Reporter<IUserLoginReporter>(out _), None);
        Assert.Equal(added.UserIdentity.Id, identity?.Id);
        // A wrong password returns null and reports InvalidPassword.
        Assert.Null(await _storage.TryAuthenticateAsync(name, "wrong", Reporter<IUserLoginReporter>(out var loginCalls), None));
        Assert.Contains(nameof(IUserLoginReporter.InvalidPassword), loginCalls);

        // The first delete returns true. The second finds no row, returns false and reports
        // UserNotFound.
        Assert.True(await _storage.TryDeleteUserAsync(added.UserIdentity.Id, Reporter<IUserOperationReporter>(out _), None));
        Assert.False(await _storage.TryDeleteUserAsync(added.UserIdentity.Id, Reporter<IUserOperationReporter>(out var deleteCalls), None));
        Assert.Contains(nameof(IUserOperationReporter.UserNotFound), deleteCalls);
    }

    [Fact]
    public async Task UserAndRole_KeepTheProfileAndAuthServerFlagTheyAreGiven()
    {
        // Checks that the repository claims write support before the writes below are exercised.
        Assert.True(((IUsersRepository)_storage).Capabilities.CanWrite);
        var user = await _storage.TryAddUserAsync(new UserName(string.Empty, "profiled"), "secret", null, "night-shift",
            Reporter<ICreateOrUpdateUserReporter>(out _), None);
        Assert.Equal("night-shift", user?.Properties.ProfileName);
        // The nulls in the request leave those properties alone and only the flag is set to true.
        // The read-back shows the profile name survived this partial update.
        Assert.True(await _storage.TryUpdateUserAsync(user!.UserIdentity.Id, new UserPropertiesUpdateRequest(null, null,
            new SubjectPropertiesUpdateRequest(null, true)), Reporter<ICreateOrUpdateUserReporter>(out _), None));
        var read = await _storage.TryGetUserByIdAsync(user.UserIdentity.Id, Reporter<IUserOperationReporter>(out _), None);
        Assert.Equal(("night-shift", true), (read?.Properties.ProfileName, read!.Properties.UseAuthServer));

        var role = await _storage.TryAddRoleAsync("auth-server-role", Reporter<ICreateOrUpdateRoleReporter>(out _), None);
        // The same partial update is applied to a role, and its UseAuthServer flag must read back
        // as true.
        Assert.True(await _storage.TryUpdateRolePropertiesAsync(role!.Id, new RolePropertiesUpdateRequest(null,
            new SubjectPropertiesUpdateRequest(null, true)), Reporter<ICreateOrUpdateRoleReporter>(out _), None));
        var readRole = await _storage.TryGetRoleAsync(role.Id, Reporter<IRoleOperationReporter>(out _), None);
        Assert.True(readRole?.Properties.UseAuthServer);
    }

    [Fact]
    public async Task RoleRelations_ChangeTellsTheRoleWithItsChildRoles()
    {
        var parent = await _storage.TryAddRoleAsync("shift-leads", Reporter<ICreateOrUpdateRoleReporter>(out _), None);
        var child = await _storage.TryAddRoleAsync("shift-members", Reporter<ICreateOrUpdateRoleReporter>(out _), None);
        // Links the two roles before the handler is attached, so the event seen below comes only
        // from the parent's update.
        Assert.True(await _storage.TryUpdateRoleRelationsAsync(child!.Id, new RoleRelations([parent!.Id], null), Reporter<IRoleOperationReporter>(out _), None));

        RoleGraphEntry? told = null;
        void OnChanged(RoleGraphEntry entry) => told = entry;
        _storage.RoleRelationsChanged += OnChanged;
        // The parent's update lists no new relations, yet it raises RoleRelationsChanged. The
        // entry carries the child that was linked through the child's own update.
        Assert.True(await _storage.TryUpdateRoleRelationsAsync(parent.Id, new RoleRelations(null, []), Reporter<IRoleOperationReporter>(out _), None));
        // The handler is detached because the storage is shared, and it would otherwise record
        // changes made by other tests.
        _storage.RoleRelationsChanged -= OnChanged;
        Assert.Equal([child], told!.ChildRoles);
    }

    [Fact]
    public async Task Role_KeepsItsVideoServerPermissions()
    {
        var role = await _storage.TryAddRoleAsync("operators", Reporter<ICreateOrUpdateRoleReporter>(out _), None);
        Assert.NotNull(role);
        Assert.Null(await _storage.TryAddRoleAsync("operators", Reporter<ICreateOrUpdateRoleReporter>(out var duplicateCalls), None));
        Assert.Contains(nameof(ICreateOrUpdateRoleReporter.RoleWithTheSameNameAlreadyExist), duplicateCalls);

        var serverId = new VideoServerId(Guid.NewGuid());
        // Two channels that differ only in CanControl show that entries are stored separately.
        // Assert.Equal below compares them element by element.
        var channel = new ChannelPermissions(true, false, true, false, new Permissions(true, false, false, false));
        var permissions = new ServerPermissions(new Permissions(true, true, false, false), new Permissions(true, false, true, false),
            [channel, channel with { CanControl = true }], new AccessLevel(2), 5);
        // The lambda ignores its argument, and whatever it returns is what gets stored.
        Assert.True(await _storage.TryAddOrUpdateServerPermissionsAsync(role.Id, serverId, _ => permissions,
            Reporter<IServerPermissionsOperationReporter>(out _), None));

        var read = await _storage.TryGetServerPermissionsAsync(role.Id, serverId, Reporter<IServerPermissionsOperationReporter>(out _), None);
        Assert.Equal(permissions.Server, read?.Server);
        Assert.Equal(permissions.Channels, read?.Channels);
        // A tuple compares the access level and TxLimit in a single assertion.
        Assert.Equal((permissions.AccessLevelForEvents, permissions.TxLimit), (read!.AccessLevelForEvents, read.TxLimit));
        // Storing permissions also lists the server among the role's video servers.
        Assert.Equal([serverId], await _storage.TryGetVideoServersAsync(role.Id, Reporter<IRoleOperationReporter>(out _), None));

        // An unknown role gives null, not an empty list, and reports RoleNotFound.
        Assert.Null(await _storage.TryGetVideoServersAsync(new RoleId(Guid.NewGuid()), Reporter<IRoleOperationReporter>(out var unknownCalls), None));
        Assert.Contains(nameof(IRoleOperationReporter.RoleNotFound), unknownCalls);
    }

    [Fact]
    public async Task VideoServerConfiguration_KeepsItsPasswordEncrypted()
    {
        IVideoServersConfigurationRepository repository = _storage;
        var serverId = new VideoServerId(Guid.NewGuid());
        var cfg = new VideoServerConfiguration(serverId, [1, 2, 3], "server-password", "Server 1");
        Assert.True(await repository.TryAddServerConfigurationAsync(cfg, Reporter<IAddConfigurationReporter>(out _), None));
        // Adding the same server id again is refused with ConfigurationAlreadyExist.
        Assert.False(await repository.TryAddServerConfigurationAsync(cfg, Reporter<IAddConfigurationReporter>(out var duplicateCalls), None));
        Assert.Contains(nameof(IAddConfigurationReporter.ConfigurationAlreadyExist), duplicateCalls);

        // Reads the raw column over a separate connection, bypassing the repository, to see what
        // is actually stored.
        await using (var connection = new NpgsqlConnection(fixture.Database.ConnectionString))
        {
            await connection.OpenAsync();
            var command = new NpgsqlCommand("""SELECT "Password" FROM "ServerConfigurations" WHERE "InternalId" = @id""", connection);
            // The id is bound in its ToString form and compared with the stored InternalId.
            command.Parameters.AddWithValue("id", serverId.ToString());
            var stored = (string?)await command.ExecuteScalarAsync();
            Assert.False(string.IsNullOrEmpty(stored));
            // The stored value must be non-empty and must not contain the plain password. The
            // check says nothing about how it is encoded.
            Assert.DoesNotContain("server-password", stored);
        }

        // Reading through the repository returns the original password, the title and the public
        // key bytes.
        var read = await repository.TryGetServerConfigurationAsync(serverId, Reporter<IServerConfigurationReporter>(out _), None);
        Assert.Equal((cfg.Password, cfg.LastKnownTitle), (read?.Password, read?.LastKnownTitle));
        Assert.Equal(cfg.PublicKey, read!.PublicKey);

        // Changing the password of an unknown server returns false and reports ServerNotFound.
        Assert.False(await repository.TryUpdatePasswordAsync(new VideoServerId(Guid.NewGuid()), "x", Reporter<IServerConfigurationReporter>(out var unknownCalls), None));
        Assert.Contains(nameof(IServerConfigurationReporter.ServerNotFound), unknownCalls);
    }

    [Fact]
    public async Task ServerConfigurationChanges_RaiseTheirEvents()
    {
        IAnalyticsServersConfigurationRepository analytics = _storage;
        AnalyticsServerConfiguration? added = null;
        // ServerAdded passes the added configuration, which is captured here and compared with the
        // one sent.
        analytics.ServerAdded += (_, cfg) => added = cfg;
        var analyticsCfg = new AnalyticsServerConfiguration(new AnalyticsServerId(Guid.NewGuid()), new ServerAddress(new Uri("http://127.0.0.1:8085/")), "analytics-password");
        Assert.True(await analytics.TryAddServerConfigurationAsync(analyticsCfg, Reporter<IAddConfigurationReporter>(out _), None));
        Assert.Equal(analyticsCfg, added);

        IVideoServersConfigurationRepository video = _storage;
        var serverId = new VideoServerId(Guid.NewGuid());
        Assert.True(await video.TryAddServerConfigurationAsync(new VideoServerConfiguration(serverId, [1, 2, 3], "old-password", "Server 2"), Reporter<IAddConfigurationReporter>(out _), None));
        (VideoServerConfiguration Old, VideoServerConfiguration New)? updated = null;
        // ServerUpdated passes both the old and the new configuration.
        video.ServerUpdated += (_, old, cfg) => updated = (old, cfg);
        Assert.True(await video.TryUpdatePasswordAsync(serverId, "new-password", Reporter<IServerConfigurationReporter>(out _), None));
        // A password change raises ServerUpdated with old-password before and new-password after,
        // while the title stays "Server 2".
        Assert.Equal(("old-password", "new-password", "Server 2"), (updated?.Old.Password, updated?.New.Password, updated?.New.LastKnownTitle));
    }

    [Fact]
    public async Task TriggerGroup_HoldsItsTrigger()
    {
        // The group is made with both lists empty, so no roles are attached.
        var group = await _storage.TryAddGroupAsync(new AddGroupRequest("alarms", [], []), Reporter<IAddConfigGroupReporter>(out _), None);
        Assert.NotNull(group);
        // A second group with the same name is refused with TheSameNameAlreadyExist.
        Assert.Null(await _storage.TryAddGroupAsync(new AddGroupRequest("alarms", [], []), Reporter<IAddConfigGroupReporter>(out var duplicateCalls), None));
        Assert.Contains(nameof(IAddConfigGroupReporter.TheSameNameAlreadyExist), duplicateCalls);

        var channel = new AnalyticsServerChannelId(new AnalyticsServerId(Guid.NewGuid()), 3);
        var request = new AddAnalyticsEventTriggerRequest("motion", [channel], new AnalyticsEventKind("Motion"), null,
            HandlingEventSeverity.High, TimeSpan.FromSeconds(10), null);
        var trigger = await _storage.TryAddTriggerToGroupAsync(group.Id, request, Reporter<IAddTriggerReporter>(out _), None);
        Assert.NotNull(trigger);

        var read = await _storage.TryGetGroupAsync(group.Id, Reporter<IConfigGroupOperationReporter>(out _), None);
        // The group read back holds exactly one trigger, and it must be an AnalyticsEventTrigger.
        var readTrigger = Assert.IsType<AnalyticsEventTrigger>(Assert.Single(read!.Triggers));
        Assert.Equal((trigger.Id, "motion", HandlingEventSeverity.High), (readTrigger.Id, readTrigger.Name, readTrigger.Severity));
        Assert.Equal([channel], readTrigger.Channels);

        // Adding a trigger to an unknown group returns null and reports GroupNotFound.
        Assert.Null(await _storage.TryAddTriggerToGroupAsync(new ConfigGroupId(Guid.NewGuid()), request, Reporter<IAddTriggerReporter>(out var unknownCalls), None));
        Assert.Contains(nameof(IAddTriggerReporter.GroupNotFound), unknownCalls);

        // A video server's channels are read back as that server's.
        var videoChannel = new VideoServerChannelId(new VideoServerId(Guid.NewGuid()), 2);
        // The with expression copies the request and changes only its name and channels.
        var videoTrigger = await _storage.TryAddTriggerToGroupAsync(group.Id, request with { Name = "video motion", Channels = [videoChannel] },
            Reporter<IAddTriggerReporter>(out _), None);
        var readGroup = await _storage.TryGetGroupAsync(group.Id, Reporter<IConfigGroupOperationReporter>(out _), None);
        // The group now holds two triggers, so this one is picked by id.
        Assert.Equal([videoChannel], Assert.IsType<AnalyticsEventTrigger>(readGroup!.Triggers.Single(t => t.Id == videoTrigger!.Id)).Channels);
    }

    [Fact]
    public async Task ChannelReservingRecord_IsStartedEndedAndRead()
    {
        var reserved = new VideoServerChannelId(new VideoServerId(Guid.NewGuid()), 1);
        var backup = new VideoServerChannelId(new VideoServerId(Guid.NewGuid()), 7);
        var start = DateTime.Now.AddHours(-1);
        // Starts a reservation of channel 1 on one server, backed by channel 7 on another, an hour
        // ago.
        await _storage.StartReservingRecordAsync(reserved, backup, start, start.AddMinutes(2), start, Reporter<ICommonReporter>(out _), None);
        // Ends the reservation 30 minutes after its start. The 30-minute length read back below
        // matches a range from start to start + 30.
        await _storage.EndReservingRecordAsync(reserved, backup, start.AddMinutes(30), Reporter<IChannelReservingReporter>(out _), None);

        // Asks for channel 1 only, in a window that opens five minutes before start so the record
        // falls inside it.
        var record = Assert.Single(await _storage.ReadHistoryAsync(reserved.ServerId, [1], new TimeRange(start.AddMinutes(-5), DateTime.Now), DateTime.Now,
            Reporter<IRepositoryReporter>(out _), None));
        // Both sides are cast to ChannelId<VideoServerId> so that Assert.Equal compares values of
        // the same type.
        Assert.Equal(((ChannelId<VideoServerId>)reserved, (ChannelId<VideoServerId>)backup), (record.ReservedChannel, record.BackupChannel));
        Assert.Equal(TimeSpan.FromMinutes(30), record.ReservedChannelRange.End - record.ReservedChannelRange.Start);

        // A second end for the same pair finds no open record and reports
        // NoOneReservingRecordFoundError.
        await _storage.EndReservingRecordAsync(reserved, backup, DateTime.Now, Reporter<IChannelReservingReporter>(out var endCalls), None);
        Assert.Contains(nameof(IChannelReservingReporter.NoOneReservingRecordFoundError), endCalls);

        // Trimming the backup's history at 23:00 deletes a reservation that ended at 22:00 and starts
        // the one still running at 23:00.
        var trimmedServer = new VideoServerId(Guid.NewGuid());
        var trimmedBackup = new VideoServerId(Guid.NewGuid());
        // evening is yesterday at 21:00, today's midnight minus three hours. So evening + 1 hour
        // is 22:00 and evening + 2 hours is 23:00.
        var evening = DateTime.Today.AddHours(-3);
        foreach (uint index in new uint[] { 0, 1 })
            await _storage.StartReservingRecordAsync(new VideoServerChannelId(trimmedServer, index), new VideoServerChannelId(trimmedBackup, index),
                evening, evening, evening, Reporter<ICommonReporter>(out _), None);
        await _storage.EndReservingRecordAsync(new VideoServerChannelId(trimmedServer, 0), new VideoServerChannelId(trimmedBackup, 0), evening.AddHours(1),
            Reporter<IChannelReservingReporter>(out _), None);
        // Trimming is keyed by the backup server. Channel 0 ran from 21:00 to 22:00 and
        // disappears; channel 1, still open, now starts at 23:00.
        await _storage.TrimAsync(trimmedBackup, evening.AddHours(2), Reporter<ICommonReporter>(out _), None);
        // The window opens at 20:00, so anything surviving the trim would appear. Only channel 1
        // is left.
        var trimmed = Assert.Single(await _storage.ReadHistoryAsync(trimmedServer, [0, 1], new TimeRange(evening.AddHours(-1), DateTime.Now), DateTime.Now,
            Reporter<IRepositoryReporter>(out _), None));
        Assert.Equal((1u, evening.AddHours(2)), (trimmed.ReservedChannel.Index, trimmed.ReservedChannelRange.Start));
    }

    [Fact]
    public async Task ChannelReservingHistory_IsReadForTheRequestedChannelsOnly()
    {
        var server = new VideoServerId(Guid.NewGuid());
        var backup = new VideoServerId(Guid.NewGuid());
        var start = DateTime.Now.AddHours(-1);
        foreach (uint index in new uint[] { 0, 1 })
            await _storage.StartReservingRecordAsync(new VideoServerChannelId(server, index), new VideoServerChannelId(backup, index), start, start, start,
                Reporter<ICommonReporter>(out _), None);

        // Both channels are reserved, but the filter [1] returns only channel 1's record.
        var range = await _storage.ReadHistoryAsync(server, [1], new TimeRange(start.AddMinutes(-5), DateTime.Now), DateTime.Now, Reporter<IRepositoryReporter>(out _), None);
        Assert.Equal(1u, Assert.Single(range).ReservedChannel.Index);
        // At start + 1 minute both reservations are open, yet the filter [0] returns only channel
        // 0's.
        var nearby = await _storage.ReadNearbyHistoryAsync(server, [0], start.AddMinutes(1), DateTime.Now, Reporter<IRepositoryReporter>(out _), None);
        Assert.Equal(0u, Assert.Single(nearby).ReservedChannel.Index);

        // A reservation from 23:00, still open at 01:00 by the server's clock, is listed on both dates.
        var overnight = new VideoServerChannelId(new VideoServerId(Guid.NewGuid()), 0);
        // Starts yesterday at 23:00 and is never ended.
        await _storage.StartReservingRecordAsync(overnight, new VideoServerChannelId(backup, 5), DateTime.Today.AddHours(-1), DateTime.Today.AddHours(-1),
            DateTime.Today.AddHours(-1), Reporter<ICommonReporter>(out _), None);
        // The last argument is 01:00 today, the server's clock, so the still-open record reaches
        // that moment.
        var days = await _storage.GetDaysOfChannelHistoryReservedAsync(overnight.ServerId, [0], DateTime.Today.AddHours(1), None);
        // A single per-channel entry lists both dates, yesterday first.
        Assert.Equal([DateTime.Today.AddDays(-1), DateTime.Today], Assert.Single(days).Days);
    }

    [Fact]
    public async Task ReservingChannels_StayWhenTheUpdateNamesAnUnknownServer()
    {
        IChannelsReservingConfigStorage config = _storage;
        var serverId = new VideoServerId(Guid.NewGuid());
        // The server is registered first so that its channels count as a known server.
        Assert.True(await ((IVideoServersConfigurationRepository)_storage).TryAddServerConfigurationAsync(
            new VideoServerConfiguration(serverId, [1], "password", "Reserved"), Reporter<IAddConfigurationReporter>(out _), None));
        ReservingChannelDescription kept = new(new VideoServerChannelId(serverId, 2), 1);
        await config.UpdateReservingChannelsDescriptionsAsync([kept], Reporter<IServersOperationReporter<VideoServerId>>(out _), None);

        // This update mixes channel 3 of the known server with a channel of an unregistered
        // server.
        await config.UpdateReservingChannelsDescriptionsAsync([new(new VideoServerChannelId(serverId, 3), 1),
            new(new VideoServerChannelId(new VideoServerId(Guid.NewGuid()), 0), 1)], Reporter<IServersOperationReporter<VideoServerId>>(out var calls), None);
        Assert.Contains(nameof(IServersOperationReporter<VideoServerId>.ServerNotFound), calls);
        // The stored list is still just kept. Channel 3 of the known server was not stored either,
        // so the whole update was refused. Because the database is shared, this equality also
        // requires that no other test store reservation descriptions.
        Assert.Equal([kept], await config.GetReservingChannelsDescriptionsAsync(Reporter<IRepositoryReporter>(out _), None));
    }

    [Fact]
    public async Task EventsHistory_IsFilteredByTriggerAndAction()
    {
        var group = await _storage.TryAddGroupAsync(new AddGroupRequest("history", [], []), Reporter<IAddConfigGroupReporter>(out _), None);
        var channel = new AnalyticsServerChannelId(new AnalyticsServerId(Guid.NewGuid()), 0);
        var trigger = await _storage.TryAddTriggerToGroupAsync(group!.Id, new AddAnalyticsEventTriggerRequest("line", [channel],
            new AnalyticsEventKind("Line"), null, HandlingEventSeverity.Low, TimeSpan.Zero, null), Reporter<IAddTriggerReporter>(out _), None);
        var @event = new AnalyticsEvent<AnalyticsServerId>(new AnalyticsEventId(Guid.NewGuid()), DateTime.Now, channel,
            new AnalyticsEventKind("Line"), new LineEventArgs("north", "in", "car"));
        // The event is stored under the trigger, with "Gate" as its title. The returned
        // description is then used to build notifications.
        var description = await _storage.TryAddEvent(DateTime.Now, @event, trigger!, null, "Gate", Reporter<IRepositoryReporter>(out _), None);
        // The operator is not a stored user. Only its id is expected back in the captured action.
        var operatorId = new UserIdentity(new UserId(Guid.NewGuid()), new UserName(string.Empty, "op"));
        Assert.True(await _storage.TryAddNotification(description.Captured(DateTime.Now, operatorId), Reporter<IRepositoryReporter>(out _), None));

        // Filters by the trigger and by captured actions. The only stored action is a capture, so
        // exactly one history entry matches.
        var byTrigger = await _storage.TryGetHistoryAsync(f => f.FilterByTrigger([trigger!.Id]).FilterByAction(a => a.IncludeCaptured()),
            Reporter<IQueryBuilderReporter>(out _), None);
        // The entry keeps its server-specific generic type, and its line arguments come back equal
        // to those stored.
        var history = Assert.IsType<HandlingEventHistory<AnalyticsServerId, IAnalyticsEventArgs>>(Assert.Single(byTrigger!));
        Assert.Equal(new LineEventArgs("north", "in", "car"), history.EventArgs);
        Assert.Equal(operatorId.Id, Assert.IsType<EventCapturedAction>(Assert.Single(history.Actions)).Operator);

        // The same trigger, filtered by handled actions, gives nothing, because the event was only
        // captured.
        Assert.Empty((await _storage.TryGetHistoryAsync(f => f.FilterByTrigger([trigger.Id]).FilterByAction(a => a.IncludeHandled()),
            Reporter<IQueryBuilderReporter>(out _), None))!);

        // One event is read by its id with its actions; an unknown id is told as not found (the history API answers 404).
        var one = Assert.IsType<HandlingEventHistory<AnalyticsServerId, IAnalyticsEventArgs>>(await _storage.TryGetEvent(description.Id, Reporter<IEventsHandlingHistoryReporter>(out _), None));
        Assert.IsType<EventCapturedAction>(Assert.Single(one.Actions));
        Assert.Null(await _storage.TryGetEvent(new HandlingEventId(Guid.NewGuid()), Reporter<IEventsHandlingHistoryReporter>(out var unknownCalls), None));
        Assert.Contains(nameof(IEventsHandlingHistoryReporter.EventNotFound), unknownCalls);
    }

    [Fact]
    public async Task EventsHandlingService_BringsBackTheStoredAlarmsAtStart()
    {
        // The group's role holds one operator; of two stored alarms one was captured by it, the other handled.
        var user = (await _storage.TryAddUserAsync(new UserName(string.Empty, "restart-operator"), "secret", null, "p",
            Reporter<ICreateOrUpdateUserReporter>(out _), None)).UserIdentity;
        var role = await _storage.TryAddRoleAsync("restart-operators", Reporter<ICreateOrUpdateRoleReporter>(out _), None);
        Assert.True(await _storage.TryUpdateRoleRelationsAsync(role.Id, new RoleRelations([], [user.Id]), Reporter<IRoleOperationReporter>(out _), None));
        var minute = TimeSpan.FromMinutes(1);
        // The group's only role entry is the role holding the operator, with every escalation time
        // set to one minute.
        var group = await _storage.TryAddGroupAsync(new AddGroupRequest("restart",
            [new RoleEntry(role.Id, 0, new EscalateTimes(minute, minute, minute, minute))], []), Reporter<IAddConfigGroupReporter>(out _), None);
        var channel = new AnalyticsServerChannelId(new AnalyticsServerId(Guid.NewGuid()), 0);
        var trigger = await _storage.TryAddTriggerToGroupAsync(group!.Id, new AddAnalyticsEventTriggerRequest("restart", [channel],
            new AnalyticsEventKind("Line"), null, HandlingEventSeverity.High, TimeSpan.Zero, null), Reporter<IAddTriggerReporter>(out _), None);
        // Two alarms are stored under the same trigger. Unlike the history test, each is given a
        // one-minute value.
        var alarms = new List<EventFullDescription>();
        for (var i = 0; i < 2; i++)
            alarms.Add(await _storage.TryAddEvent(DateTime.Now, new AnalyticsEvent<AnalyticsServerId>(new AnalyticsEventId(Guid.NewGuid()),
                DateTime.Now, channel, new AnalyticsEventKind("Line"), new LineEventArgs("north", "in", "car")), trigger!, minute, "Gate",
                Reporter<IRepositoryReporter>(out _), None));
        // The first alarm is left captured by the operator, and the second is closed as handled.
        Assert.True(await _storage.TryAddNotification(alarms[0].Captured(DateTime.Now, user), Reporter<IRepositoryReporter>(out _), None));
        Assert.True(await _storage.TryAddNotification(alarms[1].Handled(DateTime.Now, user, "done"), Reporter<IRepositoryReporter>(out _), None));

        // The watcher's GetSnapshot returns an empty server list, and any other watcher call falls
        // back to Fake defaults. The titles fake answers "Gate" to every call. The storage fills
        // all four repository parameters.
        using var service = new EventsHandlingService(
            Fake.Create<IConnectedAnalyticsServersWatcher>((name, _) => name == "GetSnapshot" ? new List<ServerDescription<AnalyticsServerId>>() : null),
            Fake.Create<ITitlesCache<AnalyticsServerId>>((_, _) => "Gate"), _storage, _storage, _storage, _storage, () => DateTime.Now,
            Fake.Create<IHandlingEventsReportersFactory>());
        // Starting the service loads the stored alarms back from the database.
        await service.StartAsync(None);

        // For this operator only the captured alarm is still open, and it is returned with its
        // stored id.
        var open = Assert.Single(await service.GetUnhandledEventsAsync(user.Id, DateTime.MinValue, 10, None));
        Assert.Equal(alarms[0].Id, open.Id);
        // The restored alarm keeps its capture notification, whose operator is the stored user.
        Assert.Equal(user, Assert.IsType<EventCaptured>(Assert.Single(open.GetNotifications())).Operator);
        // The handled alarm is not open, but the service still keeps its history in the cache.
        Assert.True(service.TryGetCachedHistory(alarms[1].Id, out var handled));
        Assert.IsType<EventHandled>(Assert.Single(handled.GetNotifications()));
        // The capture stands: its operator may close the alarm.
        Assert.True(service.SetEventHandled(open.Id, user, "done", (_, _, _) => Task.CompletedTask, Fake.Create<IEventsHandlingReporter>()));
    }
}
