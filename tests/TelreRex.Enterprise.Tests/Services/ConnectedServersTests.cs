/*
 * Runs server watchers against real loopback endpoints. StandInVideoServer connects over TCP to
 * ConnectedVideoServersWatcher, an HttpListener answers ConnectedAnalyticsServersWatcher, and
 * ConnectedNvrServersWatcher is driven by login requests directly. The tests follow a video server
 * from unknown request to approved, listed and licensed, the refusal of a wrong password or key,
 * the NVR login queue, the debug repositories, and the reopening of an analytics events stream.
 * FreePort picks a port for each listener, and WaitFor polls for the asynchronous outcomes.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.System;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Services.Servers;
using TelreRex.Enterprise.Services.Storages;
using TelreRex.Enterprise.Services.Users;
using VideoServerStandIn;
using Xunit;

namespace TelreRex.Enterprise.Tests.Services;

public class ConnectedServersTests
{
    // The debug roles give full rights on this server (DebugServersRepository's "!107").
    private const string ServerInn = "01801019009B54D84DFC46";

    [Fact]
    public async Task StandInServerIsRequestedApprovedListedAndKeepsNoLicensedChannelsWithoutKey()
    {
        var serverId = VideoServerId.Parse(ServerInn);
        // The repository reads from this map, so the server has no configuration until the test
        // approves it.
        var configurations = new ConcurrentDictionary<VideoServerId, VideoServerConfiguration>();
        Action<VideoServerId, VideoServerConfiguration>? serverAdded = null;
        // Subscribing to ServerAdded stores the handler, so the test can raise the event itself.
        var repository = Fake.Create<IVideoServersConfigurationRepository>((name, args) => name switch
        {
            "add_ServerAdded" => serverAdded += (Action<VideoServerId, VideoServerConfiguration>)args[0]!,
            "TryGetServerConfigurationAsync" => Task.FromResult(configurations.GetValueOrDefault((VideoServerId)args[0]!)),
            _ => null,
        });
        // No key attached: the licence counts no channels.
        var licenseInformer = Fake.Create<ILicenseInformer>((name, _) => name == "GetLicenseInfoAsync"
            ? ValueTask.FromResult(new LicenseInfo(true, 0, 0, null, false, false, ["no key"]))
            : null);

        // Each test takes its own port, so the tests' listeners do not collide.
        var port = FreePort();
        using var watcher = new ConnectedVideoServersWatcher(new IPEndPoint(IPAddress.Loopback, port), repository,
            new Lazy<ILicenseInformer>(licenseInformer), () => DateTime.UtcNow, Fake.Create<IReportersFactory>());
        await watcher.StartAsync(CancellationToken.None);
        // The online-users watcher shares the video watcher's UsersMap, so a user let in through
        // the watcher is visible to it.
        var onlineUsers = new ConnectedUsersWatcher(watcher, watcher.UsersMap,
            Fake.Create<IApprovedUsersMap<AnalyticsServerId, AnalyticsServerPermissions>>(),
            Fake.Create<IApprovedUsersMap<NvrServerId, NvrServerPermissions>>(), new UserIdsMatches(watcher), false,
            Fake.Create<IReportersFactory>());
        await onlineUsers.StartAsync(CancellationToken.None);

        using var standIn = new StandInVideoServer(ServerInn, "Stand-in", "masterkey", ["Gate", "Yard", "Hall"], ["operator"]);
        await standIn.ConnectAsync(new IPEndPoint(IPAddress.Loopback, port), CancellationToken.None);

        // An unconfigured server shows up only as a request, not as connected.
        var request = await WaitFor(() => watcher.GetRequests().SingleOrDefault(r => r.Id == serverId));
        Assert.Empty(watcher.GetSnapshot());

        // The administrator approves the request a while later: the configuration is stored with the server's key.
        await Task.Delay(1000);
        var configuration = new VideoServerConfiguration(serverId, request.PublicKey, "masterkey", request.Title);
        configurations[serverId] = configuration;
        // The handler set above tells the watcher about the new configuration.
        serverAdded!(serverId, configuration);

        // Once approved, the server is connected and its request is gone.
        await WaitFor(() => watcher.GetSnapshot().SingleOrDefault(s => s.Id == serverId));
        Assert.Empty(watcher.GetRequests());
        // The server's clock (the stand-in's is this machine's) does not lag by the wait for approval.
        Assert.True(watcher.TimesService.TryGetServerTime(serverId, out var serverTime));
        // The server's time must be within half a second of the local clock.
        Assert.InRange(DateTime.UtcNow - serverTime, TimeSpan.FromMilliseconds(-500), TimeSpan.FromMilliseconds(500));
        Assert.True(watcher.TryGetServerInfo(serverId, out var info));
        Assert.Equal(3, info.ChannelsCount);
        // Index 1 gives "Yard", the second title, so channel indices start at 0.
        Assert.Equal("Yard", watcher.GetChannelTitle(new ChannelId<VideoServerId>(serverId, 1)));
        // The server needs licences for all three of its channels, but without a key none is
        // approved.
        Assert.Equal(3u, watcher.GetNecessaryLicenseCount());
        Assert.True(watcher.TryGetLicenseApprovedChannelsCount(serverId, out var licensed));
        Assert.Equal(0u, licensed);

        // The debug role reaches every channel, yet without licensed channels none stays open.
        var users = new DebugUsersRepository();
        // The permissions service takes the watcher's licensed-channel count as a delegate, so the
        // 0 above caps the channels.
        var permissionsService = new VideoServersPermissionsService(
            new DebugRolesRepository(users, new DebugServersRepository()), watcher.TryGetLicenseApprovedChannelsCount);
        var permissions = await permissionsService.TryGetServerPermissionsCompositionAsync(users.User.UserIdentity.Id,
            serverId, Fake.Create<IServerPermissionsCompositionReporter>(), CancellationToken.None);
        Assert.NotNull(permissions);
        // The composition exists for the user, but each channel's rights are Empty.
        Assert.All(permissions.Channels, c => Assert.Equal(ChannelPermissions.Empty, c));

        // A user holding a token of the server is let in once; the token is spent then.
        var token = standIn.IssueToken();
        Assert.True(await watcher.TrySendApproveUnsafeAsync(serverId, token, users.User.UserIdentity, permissions,
            CancellationToken.None));
        Assert.True(standIn.ExternalPermissions.ContainsKey(users.User.UserIdentity.Id.InternalId));
        Assert.True(watcher.UsersMap.TryGetPermissions(users.User.UserIdentity.Id, serverId, out _));
        // Online, the user is listed with the server it was let in to.
        onlineUsers.OnUserConnected(users.User.UserIdentity.Id);
        await WaitFor(() => onlineUsers.GetUsersMap().EnterpriseUsers.SingleOrDefault(u => u.VideoServers.Contains(serverId)));
        // The token has been used, so a second approval with it fails.
        Assert.False(await watcher.TrySendApproveUnsafeAsync(serverId, token, users.User.UserIdentity, permissions,
            CancellationToken.None));
    }

    [Fact]
    public async Task ServerWithWrongPasswordOrOtherKeyIsNotListed()
    {
        var calls = new ConcurrentQueue<string>();
        var port = FreePort();
        // The repository closure reads password and key when it is called, not when it is created.
        string password = "other";
        byte[]? key = null;
        var repository = Fake.Create<IVideoServersConfigurationRepository>((name, args) =>
            name == "TryGetServerConfigurationAsync"
                ? Task.FromResult<VideoServerConfiguration?>(new VideoServerConfiguration((VideoServerId)args[0]!, key!, password, "x"))
                : null);
        using var watcher = new ConnectedVideoServersWatcher(new IPEndPoint(IPAddress.Loopback, port), repository,
            new Lazy<ILicenseInformer>(Fake.Create<ILicenseInformer>()), () => DateTime.UtcNow,
            Fake.Create<IReportersFactory>(calls: calls));
        await watcher.StartAsync(CancellationToken.None);

        using var standIn = new StandInVideoServer(ServerInn, "Stand-in", "masterkey", ["Gate"], []);
        key = standIn.PublicKey;
        await standIn.ConnectAsync(new IPEndPoint(IPAddress.Loopback, port), CancellationToken.None);
        await WaitFor(() => calls.Contains("UnauthorizedAccess") ? "" : null);

        // A second instance with the same id and the configured password, which the watcher
        // reports as InvalidKey against the stored key.
        using var impostor = new StandInVideoServer(ServerInn, "Stand-in", "other", ["Gate"], []);
        await impostor.ConnectAsync(new IPEndPoint(IPAddress.Loopback, port), CancellationToken.None);
        await WaitFor(() => calls.Contains("InvalidKey") ? "" : null);

        // Neither connection leaves a listed server or a pending request.
        Assert.Empty(watcher.GetSnapshot());
        Assert.Empty(watcher.GetRequests());
    }

    [Fact]
    public async Task NvrLoginRequestIsQueuedUntilConfiguredThenGivesKey()
    {
        var serverId = new NvrServerId(Guid.NewGuid());
        NvrServerConfiguration? configuration = null;
        var repository = Fake.Create<INvrServersConfigurationRepository>((name, _) =>
            name == "TryGetServerConfigurationAsync" ? Task.FromResult(configuration) : null);
        var calls = new ConcurrentQueue<string>();
        var reporter = Fake.Create<IServerLoginReporter>(calls: calls);
        // 32 is the key length the watcher accepts; the request's 32-byte key meets it.
        var watcher = new ConnectedNvrServersWatcher(repository, () => DateTime.UtcNow, 32);
        var request = new NvrServerLoginRequest(serverId, "NVR", DateTime.UtcNow, "secret", new byte[32]);

        // An 8-byte key is rejected with InvalidKeyLength before the request is queued.
        Assert.False(await watcher.TryProcessLoginRequestAsync(request with { SecretKey = new byte[8] }, reporter, () => [],
            CancellationToken.None));
        Assert.Contains("InvalidKeyLength", calls);
        Assert.Empty(watcher.GetNewServersRequests());

        // With no configuration, the login fails but the request is queued for an administrator.
        Assert.False(await watcher.TryProcessLoginRequestAsync(request, reporter, () => [], CancellationToken.None));
        Assert.Equal(serverId, Assert.Single(watcher.GetNewServersRequests()).ServerId);

        // A configured password that differs from the request's secret is reported as
        // InvalidPassword.
        configuration = new NvrServerConfiguration(serverId, "wrong", "NVR");
        Assert.False(await watcher.TryProcessLoginRequestAsync(request, reporter, () => [], CancellationToken.None));
        Assert.Contains("InvalidPassword", calls);

        configuration = new NvrServerConfiguration(serverId, "secret", "NVR");
        // With the right password, the login succeeds and the queued request is removed.
        Assert.True(await watcher.TryProcessLoginRequestAsync(request, reporter, () => [], CancellationToken.None));
        Assert.Empty(watcher.GetNewServersRequests());
        // The key becomes available only after OnConnect.
        Assert.False(watcher.TryGetKey(serverId, out _));
        watcher.OnConnect(serverId);
        Assert.True(watcher.TryGetKey(serverId, out var key));
        // The watcher keeps the request's own key array, not a copy.
        Assert.Same(request.SecretKey, key);
        Assert.Equal("NVR", Assert.Single(watcher.GetSnapshot()).Title);
    }

    [Fact]
    public async Task DebugRepositoriesAddAndFindUserAndRole()
    {
        var users = new DebugUsersRepository();
        // The roles repository is built over another users repository, yet it still finds the
        // first repository's debug user.
        var roles = new DebugRolesRepository(new DebugUsersRepository(), new DebugServersRepository());
        var reporter = Fake.Create<ICreateOrUpdateUserReporter>();

        var added = await users.TryAddUserAsync(UserName.Parse("ivan"), "pwd", null, "default", reporter, CancellationToken.None);
        // A name differing only in letter case is refused with null, so the first user stays the
        // only one.
        Assert.Null(await users.TryAddUserAsync(UserName.Parse("IVAN"), "x", null, "default", reporter, CancellationToken.None));
        Assert.Equal(added, await users.TryGetUserByNameAsync(UserName.Parse("ivan"), reporter, CancellationToken.None));
        // Authentication returns the added user's identity for the right password and null for a
        // wrong one.
        Assert.Equal(added.UserIdentity, await users.TryAuthenticateAsync(UserName.Parse("ivan"), "pwd",
            Fake.Create<IUserLoginReporter>(), CancellationToken.None));
        Assert.Null(await users.TryAuthenticateAsync(UserName.Parse("ivan"), "bad", Fake.Create<IUserLoginReporter>(),
            CancellationToken.None));

        // The debug user of any instance is the member of the debug role.
        var role = Assert.Single((await roles.TryGetDirectRolesForUserAsync(users.User.UserIdentity.Id,
            Fake.Create<IUserOperationReporter>(), CancellationToken.None))!);
        Assert.Equal("Role", role.Identity.Name);
        // A user without roles gets null rather than an empty list.
        Assert.Null(await roles.TryGetDirectRolesForUserAsync(added.UserIdentity.Id, Fake.Create<IUserOperationReporter>(),
            CancellationToken.None));
    }

    [Fact]
    public async Task AnalyticsEventsStreamThatEndsIsOpenedAgain()
    {
        var serverId = new AnalyticsServerId(Guid.NewGuid());
        var address = new ServerAddress(new Uri($"http://127.0.0.1:{FreePort()}/"));
        // The listener plays the analytics server on a free loopback port.
        using var http = new HttpListener();
        http.Prefixes.Add(address.Uri.ToString());
        http.Start();
        // The analytics server: each events stream gives one event and ends.
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var context = await http.GetContextAsync();
                // The auth, info and key paths return fixed JSON. Info describes channel 1, titled
                // "Gate", and any other path returns one event line.
                var body = context.Request.Url!.AbsolutePath switch
                {
                    "/api/auth" => """{"token":"t"}""",
                    "/api/info" => $$"""{"id":"{{serverId}}","apiVersion":"1.0","title":"A","channels":[{"index":1,"title":"Gate"}]}""",
                    "/api/key" => """{"key":"AQID"}""",
                    _ => $$"""{"id":"{{Guid.NewGuid()}}","time":"2026-01-01T00:00:00","channel":1,"kind":"Motion"}""" + "\n",
                };
                await context.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            }
        });
        var configuration = new AnalyticsServerConfiguration(serverId, address, "secret");
        var repository = Fake.Create<IAnalyticsServersConfigurationRepository>((name, _) => name switch
        {
            "GetAllAsync" => Task.FromResult<IReadOnlyList<AnalyticsServerIdentity>>([new(serverId, address, "")]),
            "TryGetServerConfigurationAsync" => Task.FromResult<AnalyticsServerConfiguration?>(configuration),
            _ => null,
        });
        using var watcher = new ConnectedAnalyticsServersWatcher(repository, () => DateTime.UtcNow, Fake.Create<IReportersFactory>());
        await watcher.StartAsync(CancellationToken.None);
        // Waits until the watcher has connected and lists the server.
        await WaitFor(() => watcher.GetSnapshot().SingleOrDefault());

        var request = new EventsSubscribeRequest();
        // The subscription asks for Motion events on channel 1, the kind and channel the listener
        // sends.
        request.Add(1, new AnalyticsEventKind("Motion"));
        var events = new BlockingCollection<AnalyticsEvent<AnalyticsServerId>>();
        using var source = watcher.SubscribeForEvents(serverId, request, Fake.Create<IEventsSourceLogger>());
        source.NewEvent += events.Add;
        // The second event can only arrive if the watcher opens a new stream after the first one
        // ends.
        Assert.True(events.TryTake(out _, TimeSpan.FromSeconds(10)));
        Assert.True(events.TryTake(out _, TimeSpan.FromSeconds(10)));
    }

    private static int FreePort()
    {
        // Port 0 lets the system choose a free port. The listener is disposed on return, freeing
        // the port for the test to use.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// The class constraint lets null mean not ready yet. Probes with nothing to return answer ""
    /// for done.
    /// </summary>
    private static async Task<T> WaitFor<T>(Func<T?> probe) where T : class
    {
        // Up to 100 tries 50 ms apart, about five seconds, before giving up.
        for (var i = 0; i < 100; i++)
        {
            if (probe() is { } value)
                return value;
            await Task.Delay(50);
        }

        // No probe gave a value in time, so the test fails here.
        throw new TimeoutException();
    }
}
