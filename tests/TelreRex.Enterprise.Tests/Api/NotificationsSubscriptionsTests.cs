/*
 * Tests two notification subscriptions built on Fake proxies, whose handler receives each call's
 * method name and arguments. Event subscriptions arrive as add_<Event> calls, and the fakes
 * capture those delegates so the test can raise the events itself. The first test reads the
 * permissions stream of a VideoServerPermissionsNotificationsSubscription. The second test raises
 * a servers-list change and records what NotificationsSubscriptionForClient writes to its
 * INotificationsSender.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;
using TelreRex.Enterprise.Localization;
using TelreRex.Enterprise.Api.Notifications;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.SDK.Models;
using TelreRex.Enterprise.Tests.Services;
using Xunit;

namespace TelreRex.Enterprise.Tests.Api;

public class NotificationsSubscriptionsTests
{
    /// <summary>
    /// New GUIDs on each run. Only HeldRole is returned as a role the user holds.
    /// </summary>
    private static readonly UserId User = new(Guid.NewGuid());
    private static readonly RoleIdentity HeldRole = new(new RoleId(Guid.NewGuid()), "Operators");
    private static readonly RoleIdentity OtherRole = new(new RoleId(Guid.NewGuid()), "Guards");

    /// <summary>
    /// An HttpContextAccessor created without a request, with logs sent to the null logger factory.
    /// </summary>
    private static readonly IWebApiReportersFactory Reporters =
        new WebApiReportersFactory<NotificationsSubscriptionsTests>(NullLoggerFactory.Instance, new HttpContextAccessor());

    /// <summary>
    /// Roles repository fake: the user holds HeldRole only; subscribed handlers are kept by event name.
    /// </summary>
    private static IRolesRepository Roles(ConcurrentDictionary<string, Delegate> handlers) => Fake.Create<IRolesRepository>((name, args) =>
    {
        // Event accessors are named add_<Event>. name[4..] strips the prefix, so
        // add_VideoServerPermissionsChanged is stored under VideoServerPermissionsChanged, the key
        // read back below; a second subscription to the same event replaces the first.
        if (name.StartsWith("add_"))
            handlers[name[4..]] = (Delegate)args[0]!;
        // Every other call gets null.
        return name == nameof(IRolesRepository.TryGetDirectRolesForUserAsync)
            ? Task.FromResult<IReadOnlyList<RoleDescription>>([new RoleDescription(HeldRole, new SubjectProperties("", false, SubjectLocalSecurity.Default), [])])
            : null;
    });

    [Fact]
    public async Task PermissionsStreamCarriesTheUsersCompositionForItsOwnRolesOnly()
    {
        var handlers = new ConcurrentDictionary<string, Delegate>();
        var server = new VideoServerId(Guid.NewGuid());
        // The fake service returns this composition for every composition request, whatever its
        // arguments.
        var composition = new ServerPermissions(new Permissions(true, false, true, false), Permissions.Empty, [], AccessLevel.ZeroLevel, 0);
        var service = Fake.Create<IVideoServersPermissionsService>((name, _) =>
            name == nameof(IVideoServersPermissionsService.TryGetServerPermissionsCompositionAsync) ? Task.FromResult(composition) : null);

        await using var subscription = await VideoServerPermissionsNotificationsSubscription.CreateAsync(User, service, Roles(handlers),
            Reporters, CancellationToken.None);
        var changed = (VideoServerPermissionsChangedHandler)handlers[nameof(IRolesRepository.VideoServerPermissionsChanged)];
        // The held role's change is passed with TxLimit 5. The notice asserted below carries
        // TxLimit 0 from the fake service, which shows the passed permissions are not forwarded.
        changed(OtherRole, new VideoServerId(Guid.NewGuid()), composition with { TxLimit = 9 });
        changed(HeldRole, server, composition with { TxLimit = 5 });

        // The notice carries the composition, not the role's own permissions; the change of a role
        // the user does not hold sends nothing, even after the one-second debounce.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // The timeout turns a missing notice into a cancellation instead of a hung test.
        var sent = await subscription.NotificationsChannel.Reader.ReadAsync(timeout.Token);
        Assert.Equal(new ServerPermissionsChangedEventArgs(server, HeldRole.Id, composition), sent);
        // 1.5 s is past the debounce, so an empty channel here means the other role's change
        // produced nothing.
        await Task.Delay(TimeSpan.FromSeconds(1.5));
        Assert.False(subscription.NotificationsChannel.Reader.TryRead(out _));
    }

    [Fact]
    public async Task ClientSubscriptionSendsOnlyTheServersTheUserMaySee()
    {
        // Both servers are in the watcher's snapshot; only the first is allowed.
        var allowed = new ServerDescription<VideoServerId>(new VideoServerId(Guid.NewGuid()), new ServerAddress(new Uri("nva://127.0.0.1:5000")), "Allowed");
        var hidden = new ServerDescription<VideoServerId>(new VideoServerId(Guid.NewGuid()), new ServerAddress(new Uri("nva://127.0.0.1:5001")), "Hidden");
        Delegate? listChanged = null;
        var watcher = Fake.Create<IConnectedVideoServersWatcher>((name, args) =>
        {
            if (name == "add_ServersListChanged") listChanged = (Delegate)args[0]!;
            return name == nameof(IConnectedVideoServersWatcher.GetSnapshot) ? new[] { allowed, hidden } : null;
        });
        // The fake allows a server only when the role list is exactly [HeldRole.Id] and returns
        // null otherwise. This also checks that the subscription passes the user's own roles.
        var permissions = Fake.Create<IVideoServersPermissionsService>((name, args) =>
            name == nameof(IVideoServersPermissionsService.FilterAllowedServersAsync)
            && ((IReadOnlyList<RoleId>)args[0]!).SequenceEqual([HeldRole.Id])
                ? Task.FromResult<IReadOnlyList<VideoServerId>>([allowed.Id])
                : null);
        // A BlockingCollection lets the test wait, with a timeout, for sends made on other
        // threads.
        var sent = new BlockingCollection<(string Name, object? Value)>();
        var sender = new RecordingSender(sent);

        await using var subscription = await NotificationsSubscriptionForClient.CreateAsync(User,
            Fake.Create<IVideoServersConfigurationRepository>(), Fake.Create<IAnalyticsServersConfigurationRepository>(),
            Fake.Create<INvrServersConfigurationRepository>(), permissions, Fake.Create<IAnalyticsServersPermissionsService>(),
            Fake.Create<INvrServersPermissionsService>(), watcher, Fake.Create<IConnectedAnalyticsServersWatcher>(),
            Fake.Create<IConnectedNvrServersWatcher>(), Fake.Create<IConnectedUsersWatcher>(), Fake.Create<IUsersRepository>(),
            Roles(new()), sender, Reporters, CancellationToken.None);
        // Raises the captured ServersListChanged handler with null for both arguments.
        listChanged!.DynamicInvoke(null, null);

        // The first item sent must be the servers list, holding only the allowed server.
        Assert.True(sent.TryTake(out var item, TimeSpan.FromSeconds(10)));
        Assert.Equal("servers", item.Name);
        Assert.Equal([allowed], (IEnumerable<ServerDescription<VideoServerId>>)item.Value!);
    }

    private sealed class RecordingSender(BlockingCollection<(string, object?)> sent) : INotificationsSender
    {
        /// <summary>
        /// Every write succeeds and is recorded with its name.
        /// </summary>
        public bool TryWriteObject<T>(string name, T @object)
        {
            sent.Add((name, @object));
            return true;
        }
    }
}
