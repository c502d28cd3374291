/*
 * Declares async storage for the channel reserving configuration: which channels are reserved and
 * which video servers act as backups. Readers take an IRepositoryReporter and a cancellation
 * token, and the two update methods each take their own reporter type. The two events carry the
 * changed channel ids or server ids for subscribers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Domain.ChannelsReserving;

public interface IChannelsReservingConfigStorage
{
    /// <summary>
    /// Carries channel ids only; the full descriptions are read through
    /// GetReservingChannelsDescriptionsAsync.
    /// </summary>
    event Action<IReadOnlyList<ChannelId<VideoServerId>>> ReservingChannelsChanged;
    event Action<IReadOnlyList<VideoServerId>> BackupServersChanged;
    
    Task<IReadOnlyList<ReservingChannelDescription>> GetReservingChannelsDescriptionsAsync(
        IRepositoryReporter reporter,
        CancellationToken cancellationToken);
    
    /// <summary>
    /// Overload that returns only the descriptions belonging to one video server.
    /// </summary>
    Task<IReadOnlyList<ReservingChannelDescription>> GetReservingChannelsDescriptionsAsync(
        VideoServerId videoServerId,
        IRepositoryReporter reporter,
        CancellationToken cancellationToken);

    Task UpdateReservingChannelsDescriptionsAsync(
        IReadOnlyList<ReservingChannelDescription> reservingChannelsDescriptions,
        IServersOperationReporter<VideoServerId> reporter,
        CancellationToken cancellationToken);

    /// <summary>
    /// This read and the two after it return VideoServerIdentity values, while
    /// UpdateBackupVideoServers takes bare VideoServerId values.
    /// </summary>
    Task<IReadOnlyList<VideoServerIdentity>> GetBackupVideoServersAsync(
        IRepositoryReporter reporter,
        CancellationToken cancellationToken);
        
    Task<IReadOnlyList<VideoServerIdentity>> GetReservableVideoServersAsync(
        IRepositoryReporter reporter,
        CancellationToken cancellationToken);
        
    Task<IReadOnlyList<VideoServerIdentity>> GetBackupableVideoServersAsync(
        IRepositoryReporter reporter,
        CancellationToken cancellationToken);
        
    /// <summary>
    /// Has no Async suffix but still returns a Task, so callers must await it like the other
    /// members.
    /// </summary>
    Task UpdateBackupVideoServers(
        IReadOnlyList<VideoServerId> backupVideoServers,
        IChannelReservingConfigReporter reporter,
        CancellationToken cancellationToken);
}
