/*
 * Serializes outbound SignalR notifications from all connections through one bounded queue of 100
 * items, drained by a single long-running loop started as a hosted service. Senders created for
 * each connection only enqueue. When the queue is full, the oldest pending notification is
 * discarded rather than blocking the writer. StopAsync completes the queue and waits for the loop
 * to finish.
 */
using System.Threading.Channels;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.SDK.API;

namespace TelreRex.Enterprise.Api.Notifications;

public class NotificationsSendersManager(ICommonReporter reporter) : INotificationsSendersManager, IHostedService
{
    private readonly Channel<NotificationData> _channel =
        Channel.CreateBounded<NotificationData>(new BoundedChannelOptions(100)
        {
            FullMode = BoundedChannelFullMode.DropOldest
        });

    private readonly CancellationTokenSource _lifetime = new();

    private Task? _runTask;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // StartNew with an async delegate returns a nested task, and Unwrap gives the task of the
        // whole loop, so StopAsync can await its real completion.
        _runTask = Task.Factory.StartNew(RunAsync, TaskCreationOptions.LongRunning).Unwrap();
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // A cancelled lifetime marks that StopAsync has already run, so repeated calls return
        // early.
        if (_lifetime.IsCancellationRequested)
            return;

        await _lifetime.CancelAsync();
        // Completing the writer makes later TryWrite calls return false and lets a pending
        // ReadAsync end with ChannelClosedException.
        _channel.Writer.TryComplete();

        if (_runTask != null)
            await _runTask;

        _lifetime.Dispose();
    }

    INotificationsSender INotificationsSendersManager.CreateSender(string connectionId, IHubContext<NotificationsHub> hubContext)
    {
        return new NotificationsSender(this, connectionId, hubContext);
    }

    private async Task RunAsync()
    {
        while (!_lifetime.IsCancellationRequested)
        {
            NotificationData notification;

            try
            {
                notification = await _channel.Reader.ReadAsync(_lifetime.Token);
            }
            catch (Exception ex)
            {
                if (ex is not ChannelClosedException and not OperationCanceledException)
                    reporter.UnknownError(ex);

                break;
            }

            try
            {
                // A send failure other than cancellation is reported and the loop goes on, so one
                // failing connection does not stop delivery to the rest.
                await notification.SendAsync(_lifetime.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                reporter.UnknownError(ex);
            }
        }
    }

    private sealed class NotificationsSender(NotificationsSendersManager manager, string connectionId,
        IHubContext<NotificationsHub> hubContext) : INotificationsSender
    {
        public bool TryWriteObject<T>(string name, T @object)
        {
            // Under DropOldest, a full queue still accepts the item by evicting the oldest one, so
            // false comes back only after the writer is completed.
            return manager._channel.Writer.TryWrite(new NotificationData(hubContext, connectionId, name, @object));
        }
    }

    private sealed class NotificationData(IHubContext<NotificationsHub> hubContext, string connectionId, string name,
        object? @object)
    {
        public Task SendAsync(CancellationToken cancellationToken)
        {
            // Only the connection that created the sender receives the message, under the given
            // method name.
            return hubContext.Clients.Client(connectionId).SendAsync(name, @object, cancellationToken);
        }
    }
}
