/*
 * Implements a SignalR hub, requiring bearer authentication, that builds a notification
 * subscription for each connection and tears it down on disconnect. HubBase keeps the
 * per-connection ConnectionData through the connections manager and calls CreateConnectionData and
 * ReleaseConnectionData as its connect and release hooks. Users in the Client role get a
 * subscription scoped to their own user id, and every other role gets the admin subscription. Each
 * subscription pushes through a sender from the senders manager. The three stream methods share
 * one generic loop that reads permission changes from a per-call subscription's channel. When the
 * caller's principal carries an NVR server id, connect and disconnect are also reported to the NVR
 * server watcher.
 */
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Threading.Channels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.System;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.SDK.API;
using TelreRex.Enterprise.SDK.Models;

namespace TelreRex.Enterprise.Api.Notifications;

[Authorize(AuthenticationSchemes = "Bearer")]
public class NotificationsHub(INotificationsHubConnectionsManager connectionsManager,
    INotificationsSendersManager notificationsSendersManager,
    IHubContext<NotificationsHub> hubContext,
    IVideoServersConfigurationRepository videoServersRepository,
    IAnalyticsServersConfigurationRepository analyticsServersRepository,
    INvrServersConfigurationRepository nvrServersRepository,
    IVideoServersPermissionsService videoServersPermissionsService,
    IAnalyticsServersPermissionsService analyticsServersPermissionsService,
    INvrServersPermissionsService nvrServersPermissionsService,
    IConnectedVideoServersWatcher connectedVideoServers,
    IConnectedAnalyticsServersWatcher connectedAnalyticsServers,
    IConnectedNvrServersWatcher connectedNvrServers,
    IConnectedUsersWatcher connectedUsers,
    IServerAddressesCache<VideoServerId> videoServerAddressesCache,
    ILicenseInformer licenseInformer,
    IUsersRepository usersRepository,
    IRolesRepository rolesRepository,
    INotificationsHubReportersFactory hubReportersFactory,
    ITypedWebApiReportersFactory<NotificationsHub> webApiReportersFactory) :
    HubBase<NotificationsHub.ConnectionData>(connectionsManager, hubContext, hubReportersFactory), INotificationsHub
{
    /// <summary>
    /// Holds the authenticated user and owns the connection's subscription and token source,
    /// releasing both on disposal.
    /// </summary>
    public class ConnectionData(AuthenticatedUser<EnterpriseRoles> user, NotificationsSubscription subscription,
        CancellationTokenSource lifetime) : IAsyncDisposable
    {
        public AuthenticatedUser<EnterpriseRoles> User { get; } = user;

        public async ValueTask DisposeAsync()
        {
            // A cancelled lifetime doubles as a disposed flag, so a second DisposeAsync returns
            // early instead of disposing the subscription and token source twice.
            if (lifetime.IsCancellationRequested)
                return;

            // Cancelling first stops work that was started with lifetime.Token, the token given to
            // the subscription when it was created, before the subscription itself is disposed.
            await lifetime.CancelAsync();

            await subscription.DisposeAsync();
            lifetime.Dispose();
        }
    }

    /// <summary>
    /// Each of the three stream methods differs only in the subscription factory it passes to the
    /// shared loop.
    /// </summary>
    public IAsyncEnumerable<ServerPermissionsChangedEventArgs> StreamVideoServersPermissionsChanges(UserId userId,
        CancellationToken cancellationToken)
    {
        return StreamServersPermissionsChanges(userId, cancellation => VideoServerPermissionsNotificationsSubscription
            .CreateAsync(userId, videoServersPermissionsService, rolesRepository, webApiReportersFactory, cancellation),
            cancellationToken);
    }

    public IAsyncEnumerable<AnalyticsServerPermissionsChangedEventArgs> StreamAnalyticsServersPermissionsChanges(
        UserId userId, CancellationToken cancellationToken)
    {
        return StreamServersPermissionsChanges(userId, cancellation => AnalyticsServerPermissionsNotificationsSubscription
            .CreateAsync(userId, analyticsServersPermissionsService, rolesRepository, webApiReportersFactory,
                cancellation), cancellationToken);
    }

    public IAsyncEnumerable<NvrServerPermissionsChangedEventArgs> StreamNvrServersPermissionsChanges(UserId userId,
        CancellationToken cancellationToken)
    {
        return StreamServersPermissionsChanges(userId, cancellation => NvrServerPermissionsNotificationsSubscription
            .CreateAsync(userId, nvrServersPermissionsService, rolesRepository, webApiReportersFactory, cancellation),
            cancellationToken);
    }

    private async IAsyncEnumerable<TPermissionsChangedEventArgs> StreamServersPermissionsChanges<
        TPermissionsChangedEventArgs>(UserId userId, Func<CancellationToken,
        Task<IPermissionsNotificationsSubscription<TPermissionsChangedEventArgs>>> createSubscription,
        [EnumeratorCancellation] CancellationToken cancellationToken) where TPermissionsChangedEventArgs : class
    {
        // Connection data exists only after CreateConnectionData has run for this connection id;
        // without it the stream completes empty.
        if (!ConnectionsManager.TryGetUser(Context.ConnectionId, out var connection))
            yield break;

        // A Client may stream only its own permission changes, while other roles may ask for any
        // user id. A mismatch gives an empty stream, not an error.
        if (connection.User.Role == EnterpriseRoles.Client && connection.User.Identity.Id != userId)
            yield break;

        // A new subscription is created for each stream call and disposed when the enumerator
        // ends, whether by cancellation, a closed channel or an error.
        await using var subscription = await createSubscription(cancellationToken);

        while (!cancellationToken.IsCancellationRequested)
        {
            TPermissionsChangedEventArgs change;
            // The read sits in its own try block because C# forbids yield return inside a try that
            // has a catch clause.
            try
            {
                change = await subscription.NotificationsChannel.Reader.ReadAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                // A closed channel or a cancellation is a normal end of the stream; only other
                // exceptions are logged, and every case stops the loop.
                if (ex is not ChannelClosedException and not OperationCanceledException)
                {
                    using var reporter = ReportersFactory.CreateCommonLogger(Context.ConnectionId,
                        LogLevel.Error, nameof(StreamServersPermissionsChanges));
                    reporter.UnknownError(ex);
                }
                break;
            }

            yield return change;
        }
    }

    protected override async Task<ConnectionData> CreateConnectionData(AuthenticatedUser<EnterpriseRoles> user,
        string connectionId, CancellationToken cancellationToken)
    {
        // The token source is handed to ConnectionData, which owns it, and its token flows into
        // the subscription so the subscription's work ends when the connection is released.
        var lifetime = new CancellationTokenSource();
        var sender = notificationsSendersManager.CreateSender(connectionId, hubContext);
        NotificationsSubscription subscription;

        // Clients get a subscription built asynchronously for their own id. The admin variant is
        // built synchronously and also takes the address cache and license informer.
        if (user.Role == EnterpriseRoles.Client)
        {
            subscription = await NotificationsSubscriptionForClient.CreateAsync(user.Identity.Id,
                videoServersRepository, analyticsServersRepository, nvrServersRepository, videoServersPermissionsService,
                analyticsServersPermissionsService, nvrServersPermissionsService, connectedVideoServers,
                connectedAnalyticsServers, connectedNvrServers, connectedUsers, usersRepository, rolesRepository,
                sender, webApiReportersFactory, lifetime.Token);
        }
        else
        {
            subscription = NotificationsSubscriptionForAdmin.Create(videoServersRepository, analyticsServersRepository,
                nvrServersRepository, videoServersPermissionsService, analyticsServersPermissionsService,
                nvrServersPermissionsService, connectedVideoServers, connectedAnalyticsServers, connectedNvrServers,
                connectedUsers, videoServerAddressesCache, licenseInformer, usersRepository, rolesRepository,
                sender, webApiReportersFactory, lifetime.Token);
        }

        // The same claim check runs on release, so OnConnect and OnDisconnect stay paired for the
        // same NVR server id.
        if (Context.User is {} currentUser && currentUser.TryExtractNvrServerId(out var nvrServerId))
        {
            connectedNvrServers.OnConnect(nvrServerId);
        }

        return new ConnectionData(user, subscription, lifetime);
    }

    protected override Task ReleaseConnectionData(ConnectionData connection)
    {
        if (Context.User is {} currentUser && currentUser.TryExtractNvrServerId(out var nvrServerId))
        {
            connectedNvrServers.OnDisconnect(nvrServerId);
        }

        // Disposal cancels the lifetime and then disposes the subscription.
        return connection.DisposeAsync().AsTask();
    }
}
