using System.Buffers;
using System.Collections.Frozen;
using System.Diagnostics.CodeAnalysis;
#region

using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Storage.Entities;
using NodaTime;
using Npgsql;
using Action = System.Action;

#endregion

namespace TelreRex.Enterprise.Storage;

public abstract partial class BaseImplementationStorage
    :
        IStorage,
        IVideoServersConfigurationRepository,
        IServersConfigurationRepository<VideoServerId, VideoServerConfiguration, VideoServerIdentity>,
        IAnalyticsServersConfigurationRepository,
        IServersConfigurationRepository<AnalyticsServerId, AnalyticsServerConfiguration, AnalyticsServerIdentity>,
        IUsersRepository,
        IRolesRepository,
        IChannelsReservingConfigStorage,
        IChannelsReservingStateStorage,
        IChannelsReservingHistoryStorage,
        IUserActionsRepository,
        IUserActionsWriter,
        IEventsHandlingConfigStorage,
        IEventsHandlingHistoryStorage,
        IEventsHandlingHistoryWriter,
        INvrServersConfigurationRepository,
        IServersConfigurationRepository<NvrServerId, NvrServerConfiguration, NvrServerIdentity>
{
    private const int HandlingEventsResponseMaxLength = 1000;

    private TimeSpan _eventsHandlingArchiveDepth;

    private TimeSpan _userActionsArchiveDepth;

    private const int UsersActionsResponseMaxLength = 1000;

    #region Errors handling

    /// <summary>
    ///     По идее, наследник и так должен знать про точную конфигурацию его DBContext-
    ///     и поэтому не должен вообще ничего указывать в имени
    ///     Но просто на всякий случай укажем
    /// </summary>
    protected abstract DBContext GetContext();

    /// <summary>
    /// These checks receive the innermost provider exception from SaveChangesAnd, not the
    /// DbUpdateException. They must return false for anything they cannot classify, so that it is
    /// rethrown.
    /// </summary>
    protected abstract bool CheckUniqueViolation(Exception exception);
    protected abstract bool CheckForeignKeyViolation(Exception exception);
    protected abstract bool CheckConstraintViolation(Exception exception, string constraintName);

    #endregion

    #region IAnalyticsServersConfigurationRepository

    /// <summary>
    /// The class implements the same generic interface for several server kinds, so each explicit
    /// event is forwarded to its own private event.
    /// </summary>
    event Action<AnalyticsServerId, AnalyticsServerConfiguration>?
        IServersConfigurationRepository<AnalyticsServerId, AnalyticsServerConfiguration, AnalyticsServerIdentity>.
        ServerAdded
    {
        add => AnalyticsServerAdded += value;
        remove => AnalyticsServerAdded -= value;
    }

    private event Action<AnalyticsServerId, AnalyticsServerConfiguration>? AnalyticsServerAdded;

    event Action<AnalyticsServerId, AnalyticsServerConfiguration, AnalyticsServerConfiguration>?
        IServersConfigurationRepository<AnalyticsServerId, AnalyticsServerConfiguration, AnalyticsServerIdentity>.
        ServerUpdated
    {
        add => AnalyticsServerUpdated += value;
        remove => AnalyticsServerUpdated -= value;
    }

    private event Action<AnalyticsServerId, AnalyticsServerConfiguration, AnalyticsServerConfiguration>?
        AnalyticsServerUpdated;

    event Action<AnalyticsServerId>?
        IServersConfigurationRepository<AnalyticsServerId, AnalyticsServerConfiguration, AnalyticsServerIdentity>.
        ServerRemoved
    {
        add => AnalyticsServerRemoved += value;
        remove => AnalyticsServerRemoved -= value;
    }

    private event Action<AnalyticsServerId>? AnalyticsServerRemoved;

    /// <summary>
    /// Tells callers that this repository cannot update backup settings.
    /// </summary>
    RepositoryCapabilities
        IServersConfigurationRepository<AnalyticsServerId, AnalyticsServerConfiguration, AnalyticsServerIdentity>.
        Capabilities { get; } =
        new(CanUpdateBackupSettings: false,
            false);

    /// <summary>
    /// Rows with an invalid id or address are reported and left out, so the list can be shorter
    /// than the table.
    /// </summary>
    async Task<IReadOnlyList<AnalyticsServerIdentity>>
        IServersConfigurationRepository<AnalyticsServerId, AnalyticsServerConfiguration, AnalyticsServerIdentity>.
        GetAllAsync(
            IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        AnalyticsServerConfigurationDTO[] analyticsServerConfigurations;

        {
            await using DBContext readContext = GetContext();

            analyticsServerConfigurations = await readContext.AnalyticsServerConfigurations
                .ToArrayAsync(cancellationToken);
        }

        List<AnalyticsServerIdentity> result = new(analyticsServerConfigurations.Length);

        foreach (AnalyticsServerConfigurationDTO serverConfiguration in analyticsServerConfigurations)
        {
            if (TryConvertToAnalyticsServerIdentity(serverConfiguration, reporter, out AnalyticsServerIdentity? cfg))
            {
                result.Add(cfg);
            }
        }

        return result;
    }

    public async Task<bool> TryUpdateIdAsync(AnalyticsServerId oldServerId, AnalyticsServerId newServerId,
        IUpdateIdOnExistingConfigurationReporter reporter,
        CancellationToken cancellationToken)
    {
        await using DBContext writeContext = GetContext();

        // Ids are stored in their ToString form and every lookup compares against ToString, so
        // that format must stay stable for stored rows to keep matching.
        if (await writeContext.TryUpdateId<AnalyticsServerConfigurationDTO>(oldServerId.ToString(),
                newServerId.ToString(), reporter, cancellationToken))
        {
            // Если определён переход с одного идентификатора устройства на другой
            Action<AnalyticsServerId, AnalyticsServerId>? handlersForEventsHandlingConfigAction =
                _eventsHandlingConfigHandlers?.ServerIdUpdated;

            handlersForEventsHandlingConfigAction?.Invoke(oldServerId, newServerId);

            return true;
        }

        return false;
    }

    public async Task<bool> TryUpdatePasswordAsync(AnalyticsServerId serverId,
        string password, IServerConfigurationReporter reporter,
        CancellationToken cancellationToken)
    {
        await using DBContext readContext = GetContext();

        AnalyticsServerConfigurationDTO? analyticsServer =
            await readContext.AnalyticsServerConfigurations
                .FirstOrDefaultAsync(cfg => cfg.InternalId == serverId.ToString(),
                    cancellationToken);

        if (analyticsServer is null)
        {
            return false;
        }

        // Ciphertext, method and IV are written together below. TryConvert needs all three to
        // decrypt, so they must never change separately.
        if (!GuardantService.TryEncryptString(password,
                out EncryptedValue<string> encryptedValue,
                out IV iv))
        {
            return false;
        }

        bool converted = TryConvert(serverId, analyticsServer, reporter, out AnalyticsServerConfiguration? oldCfg);
        analyticsServer.Password = encryptedValue.Value;
        analyticsServer.EncryptMethod = encryptedValue.EncryptMethod;
        // The IV is kept in the Salt column.
        analyticsServer.Salt = iv;

        await readContext.SaveChangesAsync(cancellationToken);
        if (converted)
            AnalyticsServerUpdated?.Invoke(serverId, oldCfg!, oldCfg! with { Password = password });
        return true;
    }

    public async Task<bool> TryUpdateUriAsync(AnalyticsServerId serverId, ServerAddress newServerAddress,
        IServerConfigurationReporter reporter,
        CancellationToken cancellationToken)
    {
        await using DBContext readContext = GetContext();

        AnalyticsServerConfigurationDTO? analyticsServer =
            await readContext.AnalyticsServerConfigurations
                .FirstOrDefaultAsync(cfg => cfg.InternalId == serverId.ToString(),
                    cancellationToken);

        if (analyticsServer is null)
        {
            reporter.ServerNotFound();
            return false;
        }

        // Absolute addresses are stored in their escaped AbsoluteUri form and relative ones as
        // given. TryConvertToAddress parses with RelativeOrAbsolute, so both forms read back.
        string addressStr = newServerAddress.Uri.IsAbsoluteUri
            ? newServerAddress.Uri.AbsoluteUri
            : newServerAddress.Uri.ToString();

        bool converted = TryConvert(serverId, analyticsServer, reporter, out AnalyticsServerConfiguration? oldCfg);
        analyticsServer.Url = addressStr;

        await readContext.SaveChangesAsync(cancellationToken);
        if (converted)
            AnalyticsServerUpdated?.Invoke(serverId, oldCfg!, oldCfg! with { Address = newServerAddress });
        return true;
    }

    public async Task<bool> TryUpdateLastKnownTitleAsync(AnalyticsServerId serverId, string? title,
        IServerConfigurationReporter reporter,
        CancellationToken cancellationToken)
    {
        await using DBContext readContext = GetContext();

        AnalyticsServerConfigurationDTO? analyticsServer =
            await readContext.AnalyticsServerConfigurations
                .FirstOrDefaultAsync(cfg => cfg.InternalId == serverId.ToString(),
                    cancellationToken);

        if (analyticsServer is null)
        {
            return false;
        }

        bool converted = TryConvert(serverId, analyticsServer, reporter, out AnalyticsServerConfiguration? oldCfg);
        analyticsServer.LastKnowTitle = title;

        await readContext.SaveChangesAsync(cancellationToken);
        if (converted)
            AnalyticsServerUpdated?.Invoke(serverId, oldCfg!, oldCfg! with { LastKnownTitle = title });
        return true;
    }

    public async Task<bool> TryRemoveServerConfigurationAsync(AnalyticsServerId serverId,
        IServerConfigurationReporter reporter,
        CancellationToken cancellationToken)
    {
        AnalyticsServerIdentity? toRemoveAnalyticsServerConfiguration;
        bool lastServerConfigurationRemoved;
        {
            await using DBContext readContext = GetContext();

            (toRemoveAnalyticsServerConfiguration,
                    lastServerConfigurationRemoved)
                = await readContext.AnalyticsServerConfigurations
                    .ProcessRemoveServerConfiguration<AnalyticsServerConfigurationDTO, AnalyticsServerId, AnalyticsServerIdentity>(serverId, TryConvertToAnalyticsServerIdentity,
                        reporter, cancellationToken);
        }

        if (toRemoveAnalyticsServerConfiguration is null)
        {
            return false;
        }

        // The events-handling handlers learn that the last configuration is gone before the public
        // ServerRemoved event is raised.
        if (lastServerConfigurationRemoved)
        {
            Action<AnalyticsServerId>? handlersForEventsHandlingConfigAction
                = _eventsHandlingConfigHandlers?.LastServerConfigurationRemoved;

            handlersForEventsHandlingConfigAction?.Invoke(serverId);
        }

        AnalyticsServerRemoved?.Invoke(serverId);

        return true;
    }

    public async Task<AnalyticsServerConfiguration?> TryGetServerConfigurationAsync(AnalyticsServerId serverId,
        IServerConfigurationReporter reporter,
        CancellationToken cancellationToken)
    {
        await using DBContext readContext = GetContext();

        AnalyticsServerConfigurationDTO? dto = await readContext.AnalyticsServerConfigurations
            .FirstOrDefaultAsync(s => s.InternalId == serverId.ToString(),
                cancellationToken);

        if (dto is null)
        {
            return null;
        }

        return TryConvert(serverId, dto, reporter, out AnalyticsServerConfiguration? cfg)
            ? cfg
            : null;
    }

    private bool TryConvert(AnalyticsServerId serverId, AnalyticsServerConfigurationDTO dto,
        IServerConfigurationReporter reporter,
        [NotNullWhen(true)] out AnalyticsServerConfiguration? result)
    {
        string password = string.Empty;

        // A null or empty stored password is not decrypted and yields an empty string.
        if (!string.IsNullOrEmpty(dto.Password))
        {
            if (!GuardantService.TryDecodeString(new EncryptedValue<string>(dto.Password, dto.EncryptMethod),
                    new IV(dto.Salt), reporter, out password))
            {
                result = null;

                return false;
            }
        }

        if (!TryConvertToAddress(dto, reporter, out ServerAddress? address))
        {
            result = null;

            return false;
        }

        result = new AnalyticsServerConfiguration(serverId, address, password, dto.LastKnowTitle);

        return true;
    }

    #region Checks

    private static bool TryConvertToAddress(AnalyticsServerConfigurationDTO dto, IRepositoryReporter reporter,
        [NotNullWhen(true)] out ServerAddress? address)
    {
        // A null or unparsable Url is treated as a database integrity violation: it is reported
        // and the row is treated as unreadable.
        if (!Uri.TryCreate(dto.Url, UriKind.RelativeOrAbsolute, out Uri? uri))
        {
            reporter.DatabaseIntegrityViolated($"'{dto.Url}' isn't Uri");

            address = null;

            return false;
        }

        {
            address = new ServerAddress(uri);

            return true;
        }
    }

    private static bool TryConvertToAnalyticsServerIdentity(AnalyticsServerConfigurationDTO dto,
        IRepositoryReporter reporter,
        [NotNullWhen(true)] out AnalyticsServerIdentity? identity)
    {
        if (!AnalyticsServerId.TryCreate(dto.InternalId, out AnalyticsServerId? internalIid))
        {
            reporter.DatabaseIntegrityViolated($"'{dto.InternalId}' isn't AnalyticsServerId");

            identity = null;

            return false;
        }

        if (!TryConvertToAddress(dto, reporter, out ServerAddress? address))
        {
            identity = null;

            return false;
        }

        identity = new AnalyticsServerIdentity(internalIid, address, dto.LastKnowTitle);

        return true;
    }

    #endregion

    #region IAddServerConfigurationRepository

    /// <summary>
    ///     Пробует добавить
    /// </summary>
    /// <returns>Возвращает false в случае попытки предоставления идентификатора конфигурации, который занят</returns>
    public async Task<bool> TryAddServerConfigurationAsync(AnalyticsServerConfiguration cfg,
        IAddConfigurationReporter reporter,
        CancellationToken cancellationToken)
    {
        // The password is encrypted before a context is opened, so an encryption failure returns
        // without touching the database.
        if (!GuardantService.TryEncryptString(cfg.AccessConfiguration.Password, out EncryptedValue<string> encrypted,
                out IV iv))
        {
            return false;
        }

        string urlStr = cfg.AccessConfiguration.Address.Uri.IsAbsoluteUri
            ? cfg.AccessConfiguration.Address.Uri.AbsoluteUri
            : cfg.AccessConfiguration.Address.Uri.ToString();

        AnalyticsServerConfigurationDTO dto = new(
            cfg.Id.ToString(),
            encrypted.Value,
            iv, encrypted.EncryptMethod,
            urlStr, cfg.State.LastKnownTitle);

        await using DBContext writeContext = GetContext();

        writeContext.AnalyticsServerConfigurations.Add(dto);

        // A duplicate id and a broken foreign key are both reported as AlreadyExist and return
        // false.
        if (!await SaveChangesAnd(ex => CheckUniqueViolation(ex) || CheckForeignKeyViolation(ex),
                writeContext,
                reporter.ConfigurationAlreadyExist, cancellationToken))
        {
            return false;
        }

        AnalyticsServerAdded?.Invoke(cfg.ServerId, cfg);
        return true;
    }

    #endregion

    #endregion

    #region Конструирование

    protected BaseImplementationStorage(IGuardantService guardantService, ILoggerFactory loggerFactory)
    {
        GuardantService = guardantService;
        LoggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<BaseImplementationStorage>();
    }

    private readonly ILogger? _logger;

    protected ILoggerFactory LoggerFactory { get; }

    protected IGuardantService GuardantService { get; }

    #endregion

    #region IStorage

    /// <summary>
    /// Applies pending EF Core migrations, so it must complete before any other call relies on the
    /// schema.
    /// </summary>
    public Task InitAsync(CancellationToken cancellationToken = default)
    {
        return GetContext().Database.MigrateAsync(cancellationToken);
    }

    /// <summary>
    /// Saves the context and turns one kind of violation into report() plus false. True means the
    /// save succeeded. Any other DbUpdateException, and every other exception type, propagates.
    /// </summary>
    private async Task<bool> SaveChangesAnd(Func<Exception, bool> checkViolationKind, DBContext context,
        Action report,
        CancellationToken cancellationToken)
    {
        try
        {
            await context.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException ex)
        {
            // The provider error usually arrives wrapped inside DbUpdateException, so the
            // violation check looks at the inner exception. When there is none, the wrapper itself
            // is checked.
            Exception baseException = ex.InnerException ?? ex;

            if (checkViolationKind(baseException))
            {
                report();

                return false;
            }

            // An unrecognised failure is rethrown with its original stack, so only the expected
            // violation becomes a false return.
            throw;
        }

        return true;
    }

    public event Action<IReadOnlyList<ChannelId<VideoServerId>>>? ReservingChannelsChanged;
    public event Action<IReadOnlyList<VideoServerId>>? BackupServersChanged;

    public async Task<IReadOnlyList<ReservingChannelDescription>> GetReservingChannelsDescriptionsAsync(
        IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        await using DBContext readContext = GetContext();

        // The entities are untracked read-only snapshots. Include loads the server configuration
        // that each description is built from.
        ReservingChannelDTO[] dtos = await readContext.ReservingChannels.AsNoTracking().Include(r =>
            r.ServerConfiguration).ToArrayAsync(cancellationToken);

        return ConvertToDescriptions(dtos, reporter);
    }

    public async Task<IReadOnlyList<ReservingChannelDescription>> GetReservingChannelsDescriptionsAsync(
        VideoServerId videoServerId,
        IRepositoryReporter reporter,
        CancellationToken cancellationToken)
    {
        await using DBContext readContext = GetContext();

        var dtos = await readContext.ReservingChannels.AsNoTracking().Include(c => c.ServerConfiguration)
            .Where(c => c.ServerConfiguration.InternalId == videoServerId.ToString())
            .ToArrayAsync(cancellationToken);

        return ConvertToDescriptions(dtos, reporter);
    }

#if STORAGE_REPEATS // repeat of UpdateReservingChannelsDescriptionsAsync in .ChannelsReservingConfig.cs
    /// <summary>
    /// Servers unknown to the database are reported and skipped rather than failing the whole
    /// update. Existing channel and backup rows are reused, missing ones are added, and everything
    /// is saved at once at the end.
    /// </summary>
    public async Task UpdateReservingChannelsDescriptionsAsync(
        IReadOnlyList<ReservingChannelDescription> reservingChannelsDescriptions,
        IServersOperationReporter<VideoServerId> reporter, CancellationToken cancellationToken)
    {
        await using DBContext writeContext = GetContext();

        // Удаление идентификаторов бэкап-каналов для каналов без бэкапа
        List<ReservingChannelDescription> reservingChannelsWithUnsetBackupsDescription
            = new(reservingChannelsDescriptions.Where(d => d.BackupChannels.Count == 0));

        writeContext.ReservingChannels.RemoveRange(writeContext.ReservingChannels.Where(comparable =>
            reservingChannelsWithUnsetBackupsDescription.Exists(d =>
                d.ReservedChannel.ServerId.ToString() == comparable.VideoServerConfiguration.InternalId &&
                d.ReservedChannel.Index == comparable.ReservedChannelIndex)));

        foreach (ReservingChannelDTO? comparable in writeContext.ReservingChannels)
        {
            ReservingChannelDescription? alreadyExist =
                reservingChannelsWithUnsetBackupsDescription.Find(d =>
                    d.ReservedChannel.ServerId.ToString() == comparable.VideoServerConfiguration.InternalId &&
                    d.ReservedChannel.Index == comparable.ReservedChannelIndex);

            if (alreadyExist != null)
            {
                reservingChannelsWithUnsetBackupsDescription.Remove(alreadyExist);
            }
        }

        foreach (BackupChannelsDescription backup in reservingChannelsWithUnsetBackupsDescription
                     .SelectMany(description => description.BackupChannels))
        {
            VideoServerId backupServerId = backup.Channel.ServerId;

            VideoServerConfigurationDTO backupVideoServerDto =
                writeContext.VideoServers.First(dto => dto.InternalId == backupServerId.ToString());

            writeContext.BackupsForReservingChannels.RemoveRange(
                writeContext.BackupsForReservingChannels.Where(comparable =>
                    comparable.BackupVideoServerInternalId == backupVideoServerDto.InternalId &&
                    comparable.BackupChannelIndex == backup.Channel.Index));
        }

        foreach (ReservingChannelDescription description in reservingChannelsDescriptions)
        {
            ReservingChannelDTO updatedChannel;

            VideoServerConfigurationDTO? videoServerDto =
                await writeContext.VideoServers.FirstOrDefaultAsync(
                    d => d.InternalId == description.ReservedChannel.ServerId.ToString(), cancellationToken);

            // Такое возможно, если присоединяемый к каналу сервер был конфигурирован с другим UUID
            // (например, удалён при перебросе канала и добавлен позже)
            if (videoServerDto is null)
            {
                reporter.ReservationRelated_VideoServerIsNotConfigured(description.ReservedChannel.ServerId);

                continue;
            }

            ReservingChannelDTO? alreadyExist = writeContext.ReservingChannels.FirstOrDefault(comparable =>
                comparable.VideoServerConfiguration.InternalId == description.ReservedChannel.ServerId.ToString() &&
                comparable.ReservedChannelIndex == description.ReservedChannel.Index);

            if (alreadyExist is null)
            {
                updatedChannel = new ReservingChannelDTO(videoServerDto, description.ReservedChannel.Index);

                writeContext.ReservingChannels.Add(updatedChannel);
            }
            else
            {
                updatedChannel = alreadyExist;
            }

            // Для добавляемого канала - пройдёмся по его замещающим видеосерверам
            foreach (BackupChannelsDescription backup in description.BackupChannels)
            {
                VideoServerId backupServerId = backup.Channel.ServerId;

                VideoServerConfigurationDTO? backupVideoServerDto =
                    await writeContext.VideoServers.FirstOrDefaultAsync(
                        dto => dto.InternalId == backupServerId.ToString(), cancellationToken);

                if (backupVideoServerDto is null)
                {
                    reporter.ReservationRelated_VideoServerIsNotConfigured(backupServerId);

                    continue;
                }

                // The match uses all four fields (reserved server, reserved index, backup server,
                // backup index), so one backup channel can serve several reserved channels without
                // colliding.
                BackupForReservingChannelsDTO? alreadyExistBackup =
                    await writeContext.BackupsForReservingChannels.FirstOrDefaultAsync(r =>
                        r.ReservedChannelIndex == updatedChannel.ReservedChannelIndex &&
                        r.VideoServerConfiguration.InternalId == updatedChannel.VideoServerConfiguration.InternalId &&
                        r.BackupVideoServerInternalId == backupVideoServerDto.InternalId &&
                        r.BackupChannelIndex == backup.Channel.Index, cancellationToken);

                BackupForReservingChannelsDTO updatedBackup;

                if (alreadyExistBackup is null)
                {
                    // Мы в принципе могли получить решение о включении в защиту
                    // для канала, для которых ранее ничего не указывали
                    updatedBackup = new BackupForReservingChannelsDTO
                        (updatedChannel.ReservedChannelIndex, updatedChannel, backupVideoServerDto,
                            backup.Channel.Index);

                    writeContext.BackupsForReservingChannels.Add(updatedBackup);
                }
                else
                {
                    updatedBackup = alreadyExistBackup;
                }
            }
        }

        // A violation of CausalConstraintName is reported as a transient state instead of thrown.
        // The result is not checked, so the handlers below are notified in both cases. Any other
        // database error propagates before any handler runs.
        await SaveChangesAnd(exception => CheckConstraintViolation(exception, CausalConstraintName),
            writeContext,
            () => reporter.ServiceInTransientState(), cancellationToken);

        // Notification happens only after the save attempt, so handlers never run while changes
        // are still pending.
        Report(reporter, reservingChannelsDescriptions, NotifyingHandlers);
        Report(reporter, reservingChannelsDescriptions, NotifyingBackupHandlers);
    }
#endif

    public async Task<IReadOnlyList<ChannelReplacement>> ReadStateAsync(IRepositoryReporter reporter,
        CancellationToken cancellationToken)
    {
        await using DBContext readContext = GetContext();

        var dtos = await readContext.ChannelsReplacement.AsNoTracking().ToArrayAsync(cancellationToken);

        // Дальше преобразим - в случае успеха
        return Convert(dtos, reporter);
    }

    /// <summary>
    ///     Перезаписываем состояние так, как оно задано
    /// </summary>
    public async Task WriteStateAsync(IReadOnlyList<ChannelReplacement> state, IRepositoryReporter reporter,
        CancellationToken cancellationToken)
    {
        await using DBContext writeContext = GetContext();

        // Сравнение и обновление отдельных вериаций DTO тут выглядит оправданно, так как
        // - в случае прямого обновления состояния записиси БД пришлось бы Remove и Add выполнять, а так можно Update
        // - состояние записи определено только в InternalId видеосерверов
        //   - поэтому обновлять нечего
        //   - нужно только разрешить backInternalId

        // Доменное состояние для дальнейшего обновления
        List<ChannelReplacement> domainState = new(state);

        List<ChannelReplacementDTO> abandoned = new();

        // По dto прогнать состояние
        foreach (ChannelReplacementDTO dto in writeContext.ChannelsReplacement)
        {
            // Если состояние удачно конвертируется
            if (!TryConvert(dto, reporter, out var currentReplacement))
            {
                continue;
            }

            int itemIndex = domainState.FindIndex(item =>
                item.ReservedChannel == currentReplacement.ReservedChannel);

            // И нашлась запись с тем же затребованным каналом
            if (itemIndex != -1)
            {
                ChannelReplacement item = domainState[itemIndex];

                // Если отличается - поменять InternalId + StartOwnTime
                if (item != currentReplacement)
                {
                    dto.BackupVideoServerInternalId = item.BackupChannel.ServerId.ToString();

                    dto.BackupChannelIndex = item.BackupChannel.Index;

                    // LocalDateTime.FromDateTime copies the clock fields and ignores
                    // DateTime.Kind, so StartOwnTime is stored exactly as given, in whatever zone
                    // it is expressed.
                    dto.OwnStartTime = LocalDateTime.FromDateTime(item.StartOwnTime);
                }

                // Вырезаем, т.к. он уже внесён
                domainState.RemoveAt(itemIndex);
            }
            else // Если в домене уже нет его - удалить из БД
            {
                abandoned.Add(dto);
            }
        }

        // Удаляем из БД наброшенные (те, что в домене - переписаны, с Update-ом)
        writeContext.ChannelsReplacement.RemoveRange(abandoned);

        // Заполняем оставшееся (что в домене, но не в БД)
        foreach (ChannelReplacement item in domainState)
        {
            ChannelReplacementDTO dto = new ChannelReplacementDTO(item.ReservedChannel.ServerId.ToString(),
                item.ReservedChannel.Index,
                item.BackupChannel.ServerId.ToString(), item.BackupChannel.Index,
                LocalDateTime.FromDateTime(item.StartOwnTime));

            writeContext.ChannelsReplacement.Add(dto);
        }

        // This is a plain save, so database errors here propagate rather than being reported.
        await writeContext.SaveChangesAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<ChannelReservingRecord>> ReadHistoryAsync(IRepositoryReporter reporter,
        CancellationToken cancellationToken)
    {
        await using DBContext readContext = GetContext();

        // Records are sorted by start time, so the history comes out in chronological order.
        var dtos = await readContext.ReservationHistories.AsNoTracking()
            .OrderBy(dto =>
                dto.ReservedChannelDateTimeStart)
            .ToArrayAsync(cancellationToken);

        // Дальше преобразим - в случае успеха
        return Convert(dtos, dtos.Length, reporter);
    }

#if STORAGE_REPEATS // repeats of GetHistorical in .ChannelsReservingHistory.cs and GetReservationsForServer in .NearbyReservationsAndRemoval.cs, without their channel filter
    /// <summary>
    /// The requested range is first clamped to the archive window [serverCurrentTime -
    /// _archiveDepth, serverCurrentTime). Example: with now at 12:00 and a depth of 24h, a request
    /// for 10:00 yesterday to 13:00 today becomes 12:00 yesterday to one tick before 12:00 today.
    /// </summary>
    public async Task<IReadOnlyList<ChannelReservingRecord>> ReadHistoryAsync(VideoServerId serverId,
        IReadOnlyList<uint> channelsIndexes, TimeRange timeRange, DateTime serverCurrentTime,
        IRepositoryReporter reporter,
        CancellationToken cancellationToken)
    {
        await using DBContext readContext = GetContext();

        string serverIdAsString = serverId.ToString();

        DateTime minimumUpBoard = serverCurrentTime - _archiveDepth;

        // Уточнение верхней границы
        if (timeRange.End > serverCurrentTime)
        {
            // The end is moved one tick before the server time, so the upper bound stays strictly
            // in the past.
            timeRange = new TimeRange(timeRange.Start, serverCurrentTime - TimeSpan.FromTicks(1));
        }
        else if (timeRange.End < minimumUpBoard)
        {
            // A range that ends before the archive window begins cannot match anything, so the
            // database is not queried.
            return [];
        }

        // Уточнение нижней границы
        if (timeRange.Start < minimumUpBoard)
        {
            timeRange = new TimeRange(minimumUpBoard, timeRange.End);
        }

        // FromSql turns each interpolated value into a DbParameter, so the id and the bounds are
        // sent as parameters, not spliced into the SQL text. A record matches when the server
        // appears on either the reserved or the backup side and the record's interval overlaps the
        // clamped range.
        FormattableString selectQuery =
            $"""
             SELECT * FROM channel_reservation_history
                 WHERE ("channel_reservation_history"."reserved_uuid" = {serverIdAsString}
                     OR "channel_reservation_history"."backup_uuid" = {serverIdAsString})
                 AND (("channel_reservation_history"."reserved_channel_date_time_start" >= {LocalDateTime.FromDateTime(timeRange.Start)}
                     OR "channel_reservation_history"."reserved_channel_date_time_end" >= {LocalDateTime.FromDateTime(timeRange.Start)})
                 AND ("channel_reservation_history"."reserved_channel_date_time_start" <= {LocalDateTime.FromDateTime(timeRange.End)}
                     OR "channel_reservation_history"."reserved_channel_date_time_start" <= {LocalDateTime.FromDateTime(timeRange.End)}));
             """;

        var history = await readContext
            .ReservationHistories
            .FromSql(selectQuery)
            .ToArrayAsync(cancellationToken);

        var convertedResult = Convert(history, history.Length, reporter);

        return convertedResult;
    }
    
    /// <summary>
    /// Returns at most one record: the latest-starting record, involving the server on either side,
    /// whose interval contains the clamped instant.
    /// </summary>
    public async Task<IReadOnlyList<ChannelReservingRecord>> ReadNearbyHistoryAsync(VideoServerId serverId,
        IReadOnlyList<uint> channelsIndexes, DateTime time, DateTime serverCurrentTime,
        IRepositoryReporter reporter,
        CancellationToken cancellationToken)
    {
        await using DBContext readContext = GetContext();

        string serverIdAsString = serverId.ToString();

        DateTime minimumUpBoard = serverCurrentTime - _archiveDepth;

        // Уточнение верхней границы
        time = time switch
        {
            _ when time > serverCurrentTime => serverCurrentTime,
            _ when time < minimumUpBoard => minimumUpBoard,
            _ => time
        };

        FormattableString selectQuery =
            $"""
             SELECT * FROM channel_reservation_history
                 WHERE ("channel_reservation_history"."reserved_uuid" = {serverIdAsString}
                     OR "channel_reservation_history"."backup_uuid" = {serverIdAsString})
                 AND ("channel_reservation_history"."reserved_channel_date_time_start" <= {LocalDateTime.FromDateTime(time)} AND "channel_reservation_history"."reserved_channel_date_time_end" >= {LocalDateTime.FromDateTime(time)})
             ORDER BY "channel_reservation_history"."reserved_channel_date_time_start" DESC
             LIMIT 1;
             """;

        var historyDTO = await readContext
            .ReservationHistories
            .FromSql(selectQuery)
            .ToArrayAsync(cancellationToken);


        var convertedResult = Convert(historyDTO, historyDTO.Length, reporter);

        return convertedResult;
    }
#endif

    #endregion
}
