using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Storage.Entities;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Servers.Config;
using NodaTime;
using Npgsql;
using System.Linq.Expressions;
using System.Text.Json;
using TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Storage;

/// <summary>
/// Реализация хранилища, основанная на использовании реляционной бд (ядро ef, postgres)
/// </summary>
public abstract partial class BaseImplementationStorage
    : IStorage,
      IUsersRepository, IRolesRepository, // CONFIG ACCESS
      IVideoServersConfigurationRepository, IServersConfigurationRepository<VideoServerId, VideoServerConfiguration, VideoServerIdentity>, // VIDEO SERVERS ACCESS
      IAnalyticsServersConfigurationRepository, IServersConfigurationRepository<AnalyticsServerId, AnalyticsServerConfiguration, AnalyticsServerIdentity>, // ANALYTICS SERVERS ACCESS
      INvrServersConfigurationRepository, IServersConfigurationRepository<NvrServerId, NvrServerConfiguration, NvrServerIdentity>, // NVR SERVERS ACCESS
      IChannelsReservingConfigStorage, // CHANNELS RESERVING CONFIG ACCESS
      IChannelsReservingStateStorage, IChannelsReservingHistoryStorage, // CHANNELS RESERVING HISTORY ACCESS
      IUserActionsRepository, IUserActionsWriter,
      IEventsHandlingConfigStorage, IEventsHandlingHistoryStorage, IEventsHandlingHistoryWriter
{
    #region CHANNELS RESERVING HISTORY ACCESS
    
    /// <inheritdoc/>
    public async Task<IReadOnlyList<ChannelReservingRecord>> GetReservationsForServer(VideoServerId serverId, IReadOnlyList<uint> channelsIndexes, DateTime time, DateTime serverCurrentTime, IRepositoryReporter? reporter, CancellationToken cancellationToken)
    {

        // The Kind of the incoming DateTime is ignored, and the columns are compared as local
        // date-time values.
        var nTime = LocalDateTime.FromDateTime(time);

        // Every query is materialized with ToArrayAsync before the context is disposed at the end
        // of the method.
        await using var db = this.GetContext();

        // Bounds are inclusive, so a session that starts or ends exactly at the moment also
        // matches the previous or next query below and is returned twice. An empty channel list
        // matches no rows, and the result is then empty.
        var current = await db.ReservationHistories
            // сессии, активные в искомый момент
            .AsNoTracking()
            .Where(dto => dto.ReservedVideoServerInternalId == serverId.ToString() &&
                          // покрытие искомого каналами формируемых трансляций
                          channelsIndexes.Contains(dto.ReservedChannelIndex) &&
                          // дата старта записи не позднее искомой
                          dto.ReservedChannelDateTimeStart <= nTime &&
                          // дата окончания записи не ранее искомой
                          dto.ReservedChannelDateTimeEnd >= nTime
            )
            .OrderBy(dto => dto.ReservedChannelDateTimeStart)
            .ToArrayAsync(cancellationToken);

        // Only one session is taken across all requested channels, not one per channel. Among the
        // finished sessions, the one that started last wins, not the one that ended last.
        var previous = await db.ReservationHistories
            // предыдущие сессии
            .AsNoTracking()
            .Where(dto => dto.ReservedVideoServerInternalId ==
                          // покрытие искомого каналами формируемых трансляций
                          serverId.ToString() && channelsIndexes.Contains(dto.ReservedChannelIndex) &&
                          // дата окончания записи не позднее искомой
                          dto.ReservedChannelDateTimeEnd <= nTime
            )
            // самые последние
            .OrderByDescending(dto => dto.ReservedChannelDateTimeStart)
            // одна штука
            .Take(1).ToArrayAsync(cancellationToken);

        var next = await db.ReservationHistories
            // следующие сессии
            .AsNoTracking()
            .Where(dto => dto.ReservedVideoServerInternalId ==
                          // покрытие искомого каналами формируемых трансляций
                          serverId.ToString() && channelsIndexes.Contains(dto.ReservedChannelIndex) &&
                          // дата старта записи не ранее искомой
                          dto.ReservedChannelDateTimeStart >= nTime
            )
            // самые ранние
            .OrderBy(dto => dto.ReservedChannelDateTimeStart)
            // одна штука
            .Take(1).ToArrayAsync(cancellationToken);

        // The result keeps the order previous, then active, then next.
        var recordsEntities = previous.Concat(current).Concat(next);
        
        // The total is taken from the array lengths, so the concatenation is not enumerated just
        // to count it.
        var records = Convert(AmendEndByServerTime(recordsEntities, serverCurrentTime), previous.Length+current.Length+next.Length, reporter);

        return records.ToList();
    }
    
    /// <inheritdoc/>
    public async Task DeleteReservationHistoryAsync(VideoServerId serverId, CancellationToken cancellationToken)
    {
        await using var db = this.GetContext();

        // This runs one DELETE in the database without loading entities. Only rows where this
        // server is the backup are removed. Rows where it is the reserved server stay.
        await db.ReservationHistories.
            AsNoTracking().
            Where(r =>
                // все сессии сервера видеонаблюдения, которые являются вспомогательными по отношению к другим
                r.BackupVideoServerInternalId == serverId.ToString()
            ).ExecuteDeleteAsync(cancellationToken);
    }
    
    #endregion
    
}
