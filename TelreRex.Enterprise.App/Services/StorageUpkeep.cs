/*
 * Runs as a hosted service. StartAsync hooks the two configuration repositories' ServerRemoved
 * events and starts an hourly timer from the local time service, and StopAsync undoes both and
 * cancels the shared lifetime token. Every job goes through RunAsync, which gives it a fresh
 * repository reporter and that token; the callers do not await it.
 */
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.System;
using TelreRex.Enterprise.Domain.UserActions;

namespace TelreRex.Enterprise.App.Services;

/// <summary>
/// The storage's upkeep: every hour the user actions and the alarms history older than their
/// archive depths and the triggers taken out of their groups are deleted; a video server's user
/// actions and an analytics server's alarms history go with the server's configuration.
/// </summary>
public sealed class StorageUpkeep(
    IUserActionsRepository userActions,
    IEventsHandlingHistoryStorage eventsHistory,
    IEventsHandlingConfigStorage eventsConfig,
    IVideoServersConfigurationRepository videoServers,
    IAnalyticsServersConfigurationRepository analyticsServers,
    ILocalTimeService times,
    IReportersFactory reportersFactory) : IHostedService
{
    private static readonly TimeSpan Interval = TimeSpan.FromHours(1);

    private readonly CancellationTokenSource _lifeTime = new();
    private IDisposable? _timer;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        videoServers.ServerRemoved += OnVideoServerRemoved;
        analyticsServers.ServerRemoved += OnAnalyticsServerRemoved;
        // The timer passes its current time, and within a single job the three cleanups run one
        // after another in this order.
        _timer = times.CreateTimer(Interval, now => _ = RunAsync(async (reporter, token) =>
        {
            await userActions.RemoveOutdated(now, reporter, token);
            await eventsHistory.RemoveOutdated(now, reporter, token);
            await eventsConfig.ProcessMarkedAsRemoved(reporter, token);
        }));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Unhooking the events and disposing the timer first stops new jobs from starting; cancelling
    /// the token then asks jobs already running to end.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        videoServers.ServerRemoved -= OnVideoServerRemoved;
        analyticsServers.ServerRemoved -= OnAnalyticsServerRemoved;
        _timer?.Dispose();
        _lifeTime.Cancel();
        return Task.CompletedTask;
    }

    private void OnVideoServerRemoved(VideoServerId serverId) =>
        _ = RunAsync((reporter, token) => userActions.RemoveByServer(serverId, reporter, token));

    private void OnAnalyticsServerRemoved(AnalyticsServerId serverId) =>
        _ = RunAsync((reporter, token) => eventsHistory.RemoveByServer(serverId, reporter, token));

    /// <summary>
    /// Any failure other than cancellation goes to the reporter, so a failing job is reported
    /// instead of being lost with its discarded task. A cancelled job ends without a report.
    /// </summary>
    private async Task RunAsync(Func<IRepositoryReporter, CancellationToken, Task> work)
    {
        using var reporter = reportersFactory.CreateRepositoryReporter();
        try
        {
            await work(reporter, _lifeTime.Token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            reporter.UnknownError(ex);
        }
    }
}
