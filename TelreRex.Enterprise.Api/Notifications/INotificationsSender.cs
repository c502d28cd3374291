using System.Threading.Channels;
using Microsoft.AspNetCore.SignalR;

namespace TelreRex.Enterprise.Api.Notifications;

/// <summary>
/// Sends named notifications to one client; false when the notification could not be queued.
/// </summary>
public interface INotificationsSender
{
    bool TryWriteObject<T>(string name, T @object);
}

/// <summary>
/// Makes the senders that deliver notifications to one hub connection each.
/// </summary>
public interface INotificationsSendersManager
{
    INotificationsSender CreateSender(string connectionId, IHubContext<NotificationsHub> hubContext);
}

/// <summary>
/// Permission changes of one user, read from the channel until the subscription is disposed.
/// </summary>
public interface IPermissionsNotificationsSubscription<TPermissionsChangedEventArgs> : IAsyncDisposable
{
    Channel<TPermissionsChangedEventArgs> NotificationsChannel { get; }
}
