/*
 * Keeps the stored technical state of video, analytics and NVR servers in step with a snapshot
 * from the caller, and appends notification texts to a server's stored queue. Each
 * UpdateServersState overload opens its own context from GetContext and loads the existing rows
 * keyed by their parsed InternalId. It then updates rows whose id is in the snapshot, adds rows
 * for new ids, deletes rows whose ids are absent, and saves. The InvokeNotify overloads run in the
 * background on their own context with a 60-second deadline, so callers never wait for them. The
 * constructor sets Clock, TimeZone and GuardantService once, and the class's other members read
 * them.
 */
using System.Linq.Expressions;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using JetBrains.Annotations;
using Microsoft.EntityFrameworkCore;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Exceptions;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Servers.State;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Storage.Entities;
using TelreRex.Enterprise.Storage.Entities.TaskHandling;
using NodaTime;
using NodaTime.Text;

namespace TelreRex.Enterprise.Storage;

/// <summary>
/// Абстрактный базовый класс для конкретных реализаций хранилищ
/// основан на Entity Framework
/// </summary>
[PublicAPI]
public abstract partial class BaseImplementationStorage : IStorage
{
    /// <summary>
    /// Derived storages pass these services in here; the properties below have no setters, so the
    /// values stay fixed for the life of the instance.
    /// </summary>
    protected BaseImplementationStorage(IGuardantService guardantService,
        IClock clock, DateTimeZone timeZone)
    {
        Clock = clock;
        TimeZone = timeZone;
        GuardantService = guardantService;
    }

    /// <summary>
    /// Получить единый контекст для работы 
    /// </summary>
    protected abstract DBContext GetContext();

    protected IClock Clock { get; }
    protected DateTimeZone TimeZone { get; }

    protected IGuardantService GuardantService { get; }

    // Техническое состояние серверов видео

    public async Task UpdateServersState(Dictionary<VideoServerId, VideoServerTechnicalState> serverStates, 
        CancellationToken cancellationToken)
    {
        // The context is disposed when the method returns, so tracked entities are never carried
        // over between calls.
        await using var context = GetContext();
        // Keys come from Guid.Parse of each stored InternalId. A stored id that is not a GUID
        // throws, and two rows with the same GUID make ToDictionaryAsync throw on the duplicate
        // key; in both cases nothing is saved.
        var legacyServers = await context.VideoServersTechnicalState.ToDictionaryAsync(
            r => new VideoServerId(Guid.Parse(r.InternalId)), cancellationToken);

        // Removing each matched entry leaves only the rows that are missing from the snapshot.
        // Example: with stored A and B and a snapshot of A and C, A is updated in place, C is
        // added, and B stays in the dictionary and is deleted below.
        foreach (var (serverId, state) in serverStates) {
            if (legacyServers.Remove(serverId, out var server)) {
                server.Status = state.Status;
                server.StatusComment = state.StatusComment;
                // When Parameters is null, every column derived from it is set to null rather than
                // keeping its old value.
                server.LicenseType = state.Parameters?.LicenseType;
                server.ClusterId = state.Parameters?.ClusterId;
                server.ChannelsLicenseCount = state.Parameters?.ChannelsLicenseCount;
                server.LocationsLicenseCount = state.Parameters?.LocationsLicenseCount;
                // ToList builds a new list, so the entity does not hold the caller's collection.
                server.TechDetails = state.TechDetails.ToList();
                server.ChannelsConfigurationState = state.ChannelsConfigurationState;
                server.ChannelsConfigurationVersion = state.ChannelsConfigurationVersion;
                server.LocationsConfigurationState = state.LocationsConfigurationState;
                server.LocationsConfigurationVersion = state.LocationsConfigurationVersion;
                // Skipping the insert path means a matched id never gets a second row.
                continue;
            }

            // A new id gets a fresh row with the same field mapping as the update branch.
            // InternalId is stored as the GUID's string form so that the Guid.Parse above can read
            // it back.
            var serverDTO = new VideoServerTechnicalStateDTO {
                InternalId = serverId.InternalId.ToString(),
                Status = state.Status,
                StatusComment = state.StatusComment,
                LicenseType = state.Parameters?.LicenseType,
                ClusterId = state.Parameters?.ClusterId,
                ChannelsLicenseCount = state.Parameters?.ChannelsLicenseCount,
                LocationsLicenseCount = state.Parameters?.LocationsLicenseCount,
                TechDetails = state.TechDetails.ToList(),
                ChannelsConfigurationState = state.ChannelsConfigurationState,
                ChannelsConfigurationVersion = state.ChannelsConfigurationVersion,
                LocationsConfigurationState = state.LocationsConfigurationState,
                LocationsConfigurationVersion = state.LocationsConfigurationVersion
            };

            context.VideoServersTechnicalState.Add(serverDTO);
        }

        // Rows whose ids were not in the snapshot are marked for deletion and removed by the
        // single save that follows; an empty snapshot removes all of them.
        context.VideoServersTechnicalState.RemoveRange(legacyServers.Values);
        await context.SaveChangesAsync(cancellationToken);
    }

    public async Task UpdateServersState(Dictionary<AnalyticsServerId, AnalyticsServerTechnicalState> serverStates, 
        CancellationToken cancellationToken)
    {
        await using var context = GetContext();
        // Uses the same keying and sync pattern as the video overload, applied to the analytics
        // table.
        var legacyServers = await context.AnalyticsServersTechnicalState.ToDictionaryAsync(
            r => new AnalyticsServerId(Guid.Parse(r.InternalId)), cancellationToken);

        foreach (var (serverId, state) in serverStates) {
            if (legacyServers.Remove(serverId, out var server)) {
                server.Status = state.Status;
                server.Version = state.Parameters?.Version;
                server.LicenseType = state.Parameters?.LicenseType;
                server.ClusterId = state.Parameters?.ClusterId;
                server.LicenseValidityPeriod = state.Parameters?.LicenseValidityPeriod;
                // The domain's AnalyticsLicenseCount is stored in the ChannelsLicenseCount column.
                server.ChannelsLicenseCount = state.Parameters?.AnalyticsLicenseCount;
                server.Licenses = state.Parameters?.Licenses;
                server.TechDetails = state.TechDetails.ToList();
                server.ConfigurationState = state.ConfigurationState;
                server.ConfigurationVersion = state.ConfigurationVersion;
                // AdditionalOptions is rebuilt as a new DTO with copied lists only when it is
                // present; otherwise the column is null.
                server.AdditionalOptions = state.Parameters?.AdditionalOptions != null
                    ? new AdditionalOptionsDTO(
                        AllowMetadataSearch: state.Parameters.AdditionalOptions.AllowMetadataSearch,
                        AllowDetectors: state.Parameters.AdditionalOptions.AllowDetectors.ToList(),
                        AllowTags: state.Parameters.AdditionalOptions.AllowTags.ToList())
                    : null;
                // The ?. operators make these columns null when Parameters or the list itself is
                // absent.
                server.AllowedDetectors = state.Parameters?.AllowedDetectors?.ToList();
                server.AllowedTags = state.Parameters?.AllowedTags?.ToList();
                continue;
            }

            var serverDTO = new AnalyticsServerTechnicalStateDTO {
                InternalId = serverId.InternalId.ToString(),
                Status = state.Status,
                Version = state.Parameters?.Version,
                LicenseType = state.Parameters?.LicenseType,
                ClusterId = state.Parameters?.ClusterId,
                LicenseValidityPeriod = state.Parameters?.LicenseValidityPeriod,
                ChannelsLicenseCount = state.Parameters?.AnalyticsLicenseCount,
                Licenses = state.Parameters?.Licenses,
                TechDetails = state.TechDetails.ToList(),
                ConfigurationState = state.ConfigurationState,
                ConfigurationVersion = state.ConfigurationVersion,
                AdditionalOptions = state.Parameters?.AdditionalOptions != null
                    ? new AdditionalOptionsDTO(
                        AllowMetadataSearch: state.Parameters.AdditionalOptions.AllowMetadataSearch,
                        AllowDetectors: state.Parameters.AdditionalOptions.AllowDetectors.ToList(),
                        AllowTags: state.Parameters.AdditionalOptions.AllowTags.ToList())
                    : null,
                AllowedDetectors = state.Parameters?.AllowedDetectors?.ToList(),
                AllowedTags = state.Parameters?.AllowedTags?.ToList(),
            };

            context.AnalyticsServersTechnicalState.Add(serverDTO);
        }

        // Unmatched analytics rows are deleted by the same save.
        context.AnalyticsServersTechnicalState.RemoveRange(legacyServers.Values);
        await context.SaveChangesAsync(cancellationToken);
    }

    public async Task UpdateServersState(Dictionary<NvrServerId, NvrServerTechnicalState> serverStates, 
        CancellationToken cancellationToken)
    {
        await using var context = GetContext();
        // Only ServerId and InternalId are projected, so the dictionary holds light, untracked
        // values; the full row for each matched id is loaded separately below.
        var legacyServers = await context.NvrServersTechnicalState
            .Select(r => new { r.ServerId, r.InternalId })
            .ToDictionaryAsync(r => new NvrServerId(Guid.Parse(r.InternalId)), cancellationToken);

        foreach (var (serverId, state) in serverStates) {
            if (legacyServers.Remove(serverId, out var legacy)) {
                // FirstAsync loads the tracked entity so that the assignments below are saved; it
                // throws if no row with that ServerId exists.
                var serverState = await context.NvrServersTechnicalState
                    .FirstAsync(r => r.ServerId == legacy.ServerId, cancellationToken);

                serverState.Status = state.Status;
                serverState.Version = state.Parameters?.Version;
                serverState.ClusterId = state.Parameters?.ClusterId;
                serverState.LicenseUsage = state.Parameters?.LicenseUsage;
                serverState.LicenseType = state.Parameters?.LicenseType;
                // The channel limits are flattened into separate columns; a null ChannelLimits or
                // IncreasePeriod sets each column that depends on it to null.
                serverState.NominalChannelsLimit = state.Parameters?.ChannelLimits?.NominalChannels;
                serverState.AdditionalChannelsLimit = state.Parameters?.ChannelLimits?.AdditionalChannels;
                serverState.DisabledChannelsCount = state.Parameters?.ChannelLimits?.DisabledChannelsCount;
                serverState.LimitExpirationDateTime = state.Parameters?.ChannelLimits?.IncreasePeriod?.EndDateTime;
                serverState.NvrActivatedFeatures = state.Parameters?.NvrActivatedFeatures;
                serverState.IsRunMinimized = state.Parameters?.IsRunMinimized;
                serverState.IsAutostart = state.Parameters?.IsAutostart;
                serverState.IsAutoConfigure = state.Parameters?.IsAutoConfigure;
                serverState.LastUpdate = state.Parameters?.LastUpdate;
                serverState.TechDetails = state.TechDetails.ToList();

                serverState.State = state.NvrState;
                // The configuration link is cleared first and set again only for an authorized
                // state, so any other state leaves the row unlinked.
                serverState.NvrServerConfigurationDTOId = null;
                if (state.NvrState is NvrState.Authorized authorized) {
                    // For an existing row, the link points at the row's own ServerId.
                    serverState.NvrServerConfigurationDTOId = legacy.ServerId;
                    // The configuration of this server is queried through this context and gets
                    // the password from the authorized state.
                    if (state.Parameters != null && await context.NvrServerConfigurations.FirstOrDefaultAsync(
                            r => r.NvrId == legacy.ServerId, cancellationToken) is { } storedServer) {
                        // Nothing here changes when Parameters is null or when no configuration
                        // has this NvrId. A configuration that is found is tracked, so the final
                        // SaveChangesAsync writes it together with the state row.
                        storedServer.Salt = authorized.Password.Salt.Value;
                        storedServer.Password = authorized.Password.Value.Value;
                        storedServer.EncryptMethod = authorized.Password.Value.Method;
                    }
                }
                continue;
            }

            var serverDTO = new NvrServerTechnicalStateDTO {
                InternalId = serverId.InternalId.ToString(),
                Status = state.Status,
                Version = state.Parameters?.Version,
                ClusterId = state.Parameters?.ClusterId,
                LicenseUsage = state.Parameters?.LicenseUsage,
                LicenseType = state.Parameters?.LicenseType,
                NominalChannelsLimit = state.Parameters?.ChannelLimits?.NominalChannels,
                AdditionalChannelsLimit = state.Parameters?.ChannelLimits?.AdditionalChannels,
                DisabledChannelsCount = state.Parameters?.ChannelLimits?.DisabledChannelsCount,
                LimitExpirationDateTime = state.Parameters?.ChannelLimits?.IncreasePeriod?.EndDateTime,
                NvrActivatedFeatures = state.Parameters?.NvrActivatedFeatures,
                IsRunMinimized = state.Parameters?.IsRunMinimized,
                IsAutostart = state.Parameters?.IsAutostart,
                IsAutoConfigure = state.Parameters?.IsAutoConfigure,
                LastUpdate = state.Parameters?.LastUpdate,
                TechDetails = state.TechDetails.ToList(),

                State = state.NvrState,
                NvrServerConfigurationDTOId = null
            };

            // A new row instead links to the LegacyStorageId carried by the authorized state, and
            // stays unlinked for any other state.
            serverDTO.NvrServerConfigurationDTOId = state.NvrState is NvrState.Authorized newAuthorized
                ? newAuthorized.LegacyStorageId
                : null;

            context.NvrServersTechnicalState.Add(serverDTO);
        }

        // ExecuteDeleteAsync sends a DELETE per leftover id straight to the database, bypassing
        // the change tracker, so these rows are removed as each call runs and not by the
        // SaveChangesAsync below.
        foreach (var legacyServer in legacyServers.Values) {
            await context.NvrServersTechnicalState.Where(r => r.ServerId == legacyServer.ServerId)
                .ExecuteDeleteAsync(cancellationToken);
        }

        // Writes the updated rows, the new rows and any changed server configurations in one call.
        await context.SaveChangesAsync(cancellationToken);
    }

    #region InvokeNotify

    // Уведомления для несуществующих серверов игнорируются
    public void InvokeNotify(VideoServerId serverId, string text)
    {
        // The returned task is discarded, so the caller neither waits for the write nor sees its
        // errors or its cancellation.
        _ = Task.Run(async () => {
            var cancellationTokenSource = new CancellationTokenSource();
            // The lookup and the save share one 60-second deadline; once it passes, the token
            // cancels whichever database call is pending.
            cancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(60));
            var cancellationToken = cancellationTokenSource.Token;
            await using var context = GetContext();
            // Video notifications look up the server in ServerTechnicalState using the GUID's
            // string form.
            var server = await context.ServerTechnicalState.FirstOrDefaultAsync(r => r.InternalId == serverId.InternalId.ToString(), cancellationToken);
            if (server == null) return;
            // A null queue starts as a new empty list, and the list is assigned back to the
            // entity. Example: a null queue plus the text "x" gives a queue of ["x"].
            var list = server.NotifyQueue ?? [];
            list.Add(text);
            server.NotifyQueue = list;
            await context.SaveChangesAsync(cancellationToken);
        });
    }

    public void InvokeNotify(AnalyticsServerId serverId, string text)
    {
        _ = Task.Run(async () => {
            var cancellationTokenSource = new CancellationTokenSource();
            cancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(60));
            var cancellationToken = cancellationTokenSource.Token;
            await using var context = GetContext();
            // Analytics notifications use AnalyticsTechnicalState with the same string-id lookup
            // and append steps.
            var server = await context.AnalyticsTechnicalState.FirstOrDefaultAsync(r => r.InternalId == serverId.InternalId.ToString(), cancellationToken);
            if (server == null) return;
            var list = server.NotifyQueue ?? [];
            list.Add(text);
            server.NotifyQueue = list;
            await context.SaveChangesAsync(cancellationToken);
        });
    }

    public void InvokeNotify(NvrServerId serverId, string text)
    {
        _ = Task.Run(async () => {
            var cancellationTokenSource = new CancellationTokenSource();
            cancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(60));
            var cancellationToken = cancellationTokenSource.Token;
            await using var context = GetContext();

            // NVR notifications match rows in NvrTechnicalStateView on the GUID itself, not its
            // string form, and append to that view's NotifyQueue.
            var server = await context.NvrTechnicalStateView
                .FirstOrDefaultAsync(r => r.NvrServerInternalId == serverId.InternalId, cancellationToken);
            if (server == null) return;
            var list = server.NotifyQueue ?? [];
            list.Add(text);
            server.NotifyQueue = list;
            await context.SaveChangesAsync(cancellationToken);
        });
    }

    #endregion
}
