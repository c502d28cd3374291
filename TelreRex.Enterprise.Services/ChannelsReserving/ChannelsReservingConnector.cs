/*
 * Wires the reserving service to its inputs for the life of the host. On start it subscribes to
 * reserving-config changes, server-list changes and server removal. It then, in the background,
 * reads back the saved replacements, pushes the stored reserved channels and backup servers into
 * the service, and announces every server already connected. On stop it unsubscribes and cancels
 * that background work. Removal from the configuration goes straight to the service. List changes
 * pass through OnServersListChanged, which turns an add into a connect carrying the server's
 * channel count.
 */
using Microsoft.Extensions.Hosting;
using TelreRex.Enterprise.Commons;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Services.ChannelsReserving;

/// <summary>
/// Joins the reserving service to what it follows: the video servers as they connect, leave and are
/// removed from the configuration, and the reserving configuration, read at start and then as it
/// changes. The replacements saved before a restart are read back first.
/// </summary>
public sealed class ChannelsReservingConnector(
    IChannelsReservingService service,
    ChannelsSwitchingRepository switching,
    IConnectedVideoServersWatcher serversWatcher,
    IVideoServersConfigurationRepository serversRepository,
    IChannelsReservingConfigStorage configStorage,
    IReportersFactory reportersFactory) : IHostedService
{
    /// <summary>
    /// Cancelled in StopAsync, so a start-up load still running when the host stops is told to
    /// stop.
    /// </summary>
    private readonly CancellationTokenSource _lifeTime = new();

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Handlers are attached before the load, so a change made during it still reaches the
        // service. Whichever UpdateConfig call runs last sets that list.
        configStorage.ReservingChannelsChanged += OnReservingChannelsChanged;
        configStorage.BackupServersChanged += OnBackupServersChanged;
        serversWatcher.ServersListChanged += OnServersListChanged;
        serversRepository.ServerRemoved += service.OnServerRemoved;
        // The start-up work gets the lifetime token, not the start token, so only StopAsync
        // cancels it.
        return TaskHelper.SafeRunTask(async token =>
        {
            using var reporter = reportersFactory.CreateRepositoryReporter();
            try
            {
                // Saved replacements must be in the switching repository before the first
                // UpdateConfig. Each UpdateConfig ends replacements and rebalances against what
                // the repository holds.
                await switching.LoadAsync(token);
                var channels = await configStorage.GetReservingChannelsDescriptionsAsync(reporter, token);
                service.UpdateConfig(channels.Select(c => c.Channel).ToList());
                var backupServers = await configStorage.GetBackupVideoServersAsync(reporter, token);
                service.UpdateConfig(backupServers.Select(s => s.ServerId).ToList());
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A storage failure is reported and start-up still goes on to the connected
                // servers, with whatever configuration the service got.
                reporter.UnknownError(ex);
            }

            // Servers connected before the subscription raised no Add event, so each is announced
            // here once the configuration is in place.
            foreach (var server in serversWatcher.GetSnapshot())
                OnServerConnected(server.Id);
        }, _lifeTime.Token);
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        configStorage.ReservingChannelsChanged -= OnReservingChannelsChanged;
        configStorage.BackupServersChanged -= OnBackupServersChanged;
        serversWatcher.ServersListChanged -= OnServersListChanged;
        serversRepository.ServerRemoved -= service.OnServerRemoved;
        _lifeTime.Cancel();
        return Task.CompletedTask;
    }

    private void OnReservingChannelsChanged(IReadOnlyList<ChannelId<VideoServerId>> channels) =>
        service.UpdateConfig(channels);

    private void OnBackupServersChanged(IReadOnlyList<VideoServerId> backupServers) =>
        service.UpdateConfig(backupServers);

    private void OnServersListChanged(IConnectedServersWatcher<VideoServerId> sender,
        ServersListChangedArgs<ServerIdentity<VideoServerId>> args)
    {
        if (args.Action == ServersListChangedAction.Add)
            OnServerConnected(args.Server.ServerId);
        else if (args.Action == ServersListChangedAction.Remove)
            service.OnServerDisconnected(args.Server.ServerId);
    }

    private void OnServerConnected(VideoServerId serverId)
    {
        // A server the watcher has no info for is not announced, so it is not counted as connected
        // and lends no backup channels.
        if (serversWatcher.TryGetServerInfo(serverId, out var info))
            service.OnServerConnected(serverId, (uint)info.ChannelsCount);
    }
}
