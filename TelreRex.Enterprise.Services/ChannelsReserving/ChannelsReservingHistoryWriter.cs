/*
 * Queues reserving-history writes so that they reach the storage strictly one after another. Each
 * public method wraps its storage call in a delegate, and Enqueue chains that delegate onto the
 * previous write. Callers return at once. A write starts only after the one before it has
 * finished, and its exception is caught and reported here.
 */
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Services.ChannelsReserving;

/// <summary>
/// Hands the reserving history to the storage one write after another, in the order the writes
/// come, without holding up the caller. Failures go to the reporters.
/// </summary>
public sealed class ChannelsReservingHistoryWriter(IChannelsReservingHistoryStorage storage,
    IReportersFactory reportersFactory) : IChannelsReservingHistoryWriter
{
    private readonly object _syncRoot = new();
    /// <summary>
    /// The last write queued. Each new write is chained after it, so writes run in call order.
    /// </summary>
    private Task _tail = Task.CompletedTask;

    public void StartReservingRecord(ChannelId<VideoServerId> reservedChannel, ChannelId<VideoServerId> backupChannel,
        DateTime reservedServerTime, DateTime backupServerTime, DateTime ownTime) =>
        Enqueue(async () =>
        {
            using var reporter = reportersFactory.CreateCommonReporter();
            await storage.StartReservingRecordAsync(reservedChannel, backupChannel, reservedServerTime, backupServerTime,
                ownTime, reporter, CancellationToken.None);
        });

    public void EndReservingRecord(ChannelId<VideoServerId> reservedChannel, ChannelId<VideoServerId> backupChannel,
        DateTime ownTime) =>
        Enqueue(async () =>
        {
            using var reporter = reportersFactory.CreateChannelReservingReporter();
            await storage.EndReservingRecordAsync(reservedChannel, backupChannel, ownTime, reporter, CancellationToken.None);
        });

    public void Trim(VideoServerId serverId, DateTime trimTime) =>
        Enqueue(async () =>
        {
            using var reporter = reportersFactory.CreateCommonReporter();
            await storage.TrimAsync(serverId, trimTime, reporter, CancellationToken.None);
        });

    public void OnServerRemoved(VideoServerId serverId) =>
        Enqueue(async () =>
        {
            using var reporter = reportersFactory.CreateCommonReporter();
            await storage.RemoveBackupsAsync(serverId, reporter, CancellationToken.None);
        });

    private void Enqueue(Func<Task> write)
    {
        // The lock keeps two callers from chaining onto the same tail, which would let their
        // writes run side by side.
        lock (_syncRoot)
        {
            // ContinueWith with an async lambda gives a task of a task. Unwrap makes the tail
            // complete only when the write itself has completed, not when it has merely started.
            // TaskScheduler.Default runs the write on the thread pool rather than on the caller's
            // scheduler.
            _tail = _tail.ContinueWith(async _ =>
            {
                try
                {
                    await write();
                }
                catch (Exception ex)
                {
                    // Each failure is reported through a common reporter. Because the catch is
                    // inside the continuation, the chained task ends normally and the next write
                    // runs after it.
                    using var reporter = reportersFactory.CreateCommonReporter();
                    reporter.UnknownError(ex);
                }
            }, TaskScheduler.Default).Unwrap();
        }
    }
}
