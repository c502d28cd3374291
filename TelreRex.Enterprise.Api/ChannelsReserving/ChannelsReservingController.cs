/*
 * Serves the HTTP endpoints for channel reserving. Administrators can read and write the
 * reserving-channel config, list backup, backupable and reservable servers, and find channels
 * still free to reserve. Any signed-in user can read reserving history, limited to channels they
 * may play from archive. Endpoints that reach storage create an ErrorsList, hand it to a reporter
 * passed into the storage call, and return the list's built result if anything was recorded;
 * otherwise they convert the data to API types. History endpoints keep a fixed order: extract the
 * user id, check permissions through the nested PermissionsChecksHelper, pick server or own time,
 * then read history for the allowed channels only.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Authorization;
using Microsoft.FeatureManagement.Mvc;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.SDK.API;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.System;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Api.Servers.Converters;
using API = TelreRex.Enterprise.SDK.API;
using REPORTERS = TelreRex.Enterprise.Domain.Reporters;
using ChannelDescriptionApi = TelreRex.Enterprise.SDK.API.VideoServersApi.ChannelDescription;

namespace TelreRex.Enterprise.Api.ChannelsReserving;

/// <summary>
/// When the ChannelsReserving feature is off, the feature-management filter turns requests away
/// before any action runs. The Bearer scheme set here applies to every action, and the per-action
/// policies are required on top of it.
/// </summary>
[FeatureGate("ChannelsReserving")]
[Authorize(AuthenticationSchemes = "Bearer")]
[Route("api/[controller]")]
[ApiController]
public sealed class ChannelsReservingController : ControllerBase
{
    /// <summary>
    /// Used by the nested permission helper to detect administrators and load users; the controller
    /// itself only passes it on.
    /// </summary>
    private readonly IAuthenticationService                                            _authenticationService;
    /// <summary>
    /// Source of per-user, per-server permission compositions, also only forwarded to the
    /// permission helper.
    /// </summary>
    private readonly IVideoServersPermissionsService                                   _permissionsRepository;
    /// <summary>
    /// Live view of connected servers. It supplies channel counts and server info for connected
    /// servers only, snapshots for list conversion, and each server's last connection error.
    /// </summary>
    private readonly IConnectedVideoServersWatcher                                     _connectedServers;
    /// <summary>
    /// Holds the reserving configuration: reserving channels and the backup, backupable and
    /// reservable server lists. Every admin endpoint reads or writes through it.
    /// </summary>
    private readonly TelreRex.Enterprise.Domain.ChannelsReserving.IChannelsReservingConfigStorage  _channelsReservingConfigStorage;
    /// <summary>
    /// Read-only use here: the three history endpoints query it after permissions have narrowed the
    /// channel list.
    /// </summary>
    private readonly TelreRex.Enterprise.Domain.ChannelsReserving.IChannelsReservingHistoryStorage _channelsReservingHistoryStorage;
    /// <summary>
    /// Channel titles keyed by channel index per server, plus server titles used by the converters.
    /// </summary>
    private readonly ITitlesCache<VideoServerId>                                       _titlesCache;
    private readonly IServerAddressesCache<VideoServerId>                              _addressesCache;
    /// <summary>
    /// Stored under the base factory interface while the constructor takes the typed factory, so
    /// the typed one must convert to it implicitly. It also provides the Localization strings used
    /// for error messages and default channel names.
    /// </summary>
    private readonly IWebApiReportersFactory                                           _reportersFactory;
    /// <summary>
    /// Gives a server's current time when known, or the program's own time; history reads take this
    /// as their notion of now.
    /// </summary>
    private readonly ITimesService<VideoServerId>                                      _timesService;
    
    /// <summary>
    /// All dependencies come from dependency injection and are stored as given, with no checks; the
    /// controller keeps no other state between requests.
    /// </summary>
    public ChannelsReservingController(IAuthenticationService                                            authenticationService,
                                       IVideoServersPermissionsService                                   permissionsRepository,
                                       IConnectedVideoServersWatcher                                     connectedServers,
                                       TelreRex.Enterprise.Domain.ChannelsReserving.IChannelsReservingConfigStorage  channelsReservingConfigStorage,
                                       TelreRex.Enterprise.Domain.ChannelsReserving.IChannelsReservingHistoryStorage channelsReservingHistoryStorage,
                                       ITitlesCache<VideoServerId>                                       titlesCache,
                                       IServerAddressesCache<VideoServerId>                              addressesCache,
                                       ITimesService<VideoServerId>                                      timesService,
                                       ITypedWebApiReportersFactory<ChannelsReservingController>         reportersFactory)
    {
        _authenticationService                 = authenticationService;
        _permissionsRepository                 = permissionsRepository;
        _connectedServers                      = connectedServers;
        _channelsReservingConfigStorage        = channelsReservingConfigStorage;
        _channelsReservingHistoryStorage       = channelsReservingHistoryStorage;
        _titlesCache                           = titlesCache;
        _addressesCache                        = addressesCache;
        _timesService                          = timesService;
        _reportersFactory                      = reportersFactory;
    }

    /// <summary>
    /// Admin-only read of every configured reserving channel across servers.
    /// </summary>
    [HttpGet("reservingChannels")]
    [Authorize(Policy = "AdminRoleRequirements")]
    public async Task<ActionResult<IReadOnlyList<API.ChannelsReservingApi.ReservingChannelDescription>>> GetReservingChannelsDescriptionsAsync()
    {
        // The reporter writes failures into this list rather than throwing, so the HasErrors check
        // after the awaited call is what decides between an error and a success response.
        ErrorsList errors   = new ErrorsList();
        // The using declaration keeps the reporter alive until the method returns, after the error
        // check has run.
        using var  reporter = _reportersFactory.CreateRepositoryReporter(errors: errors);
        var        reservingChannels 
                            = await _channelsReservingConfigStorage.GetReservingChannelsDescriptionsAsync(reporter, HttpContext.RequestAborted);
        
        // BuildResult(0) is used on every storage-error path here. The status it chooses is
        // decided inside ErrorsList.
        if (errors.HasErrors) return errors.BuildResult(0);

        // The titles cache is passed so each converted entry can carry channel and server names
        // alongside the stored indices.
        return Ok(ChannelsReservingConverter.Convert(reservingChannels, _titlesCache));
    }

    /// <summary>
    /// Admin-only write of the whole reserving-channel list, taken from the request body.
    /// </summary>
    [HttpPut("reservingChannels")]
    [Authorize(Policy = "AdminRoleRequirements")]
    public async Task<ActionResult> UpdateReservingChannelsDescriptionsAsync([FromBody] [BindRequired] IReadOnlyList<API.ChannelsReservingApi.ReservingChannelConfig> reservingChannels)
    {
        // This write uses a servers-operation reporter logging at Error level, unlike the
        // repository reporters the reads use.
        ErrorsList               errors      = new ErrorsList();
        using IServersOperationReporter<VideoServerId> reporter = _reportersFactory.CreateServersOperationReporter<VideoServerId>(errors, LogLevel.Error);

        // The API configs are converted to domain form first, and the whole list goes to storage
        // in one call.
        await _channelsReservingConfigStorage.UpdateReservingChannelsDescriptionsAsync(ChannelsReservingConverter.Convert(reservingChannels),
                                                                                       reporter, 
                                                                                       HttpContext.RequestAborted);

        // Any recorded storage error becomes the response, so a 204 is only sent when the reporter
        // recorded nothing.
        if (errors.HasErrors) return errors.BuildResult(0);

        return NoContent();
    }
    
    [HttpGet("{serverId}/reservableChannels")]
    [Authorize(Policy = "AdminRoleRequirements")]
    public async Task<ActionResult<IReadOnlyList<ChannelDescriptionApi>>> GetReservableChannelsAsync([FromRoute] VideoServerId serverId)
    {
        // A server that is not connected yields an empty list rather than an error, because its
        // channel count is unknown.
        if (!_connectedServers.TryGetServerInfo(serverId, out var serverInfo)) return Ok(Array.Empty<ChannelDescriptionApi>());

        // Storage is only read for servers that passed the connection check above.
        ErrorsList               errors      = new ErrorsList();
        using REPORTERS.IRepositoryReporter reporter    = _reportersFactory.CreateRepositoryReporter(errors: errors);
        // Only this server's reserving channels are loaded, not the full configuration.
        var reservingChannels = await _channelsReservingConfigStorage.GetReservingChannelsDescriptionsAsync(serverId, reporter, HttpContext.RequestAborted);

        if (errors.HasErrors) return errors.BuildResult(0);

        // Any channel index already used as a reserving channel on this server is left out, so a
        // channel is never offered as reservable twice.
        var reservingChannelsIndices = reservingChannels.Select(r => r.Channel.Index).ToList();
        // Titles come from the cache keyed by channel index. Channels with no entry yet are simply
        // absent from it.
        var channelsTitles = _titlesCache.GetChannelsTitlesCache(serverId);
        
        // Channel indices run from 0 to ChannelsCount - 1, as reported by the connected-server
        // snapshot. A count of 0 gives an empty list.
        var channels = Enumerable.Range(0, serverInfo.ChannelsCount)
            .Select(i => (uint)i)
            .Where(index => !reservingChannelsIndices.Contains(index))
            .Select(index =>
            {
                // A missing title leaves null in the result. Unlike the filtered search below, no
                // default name is substituted here.
                channelsTitles.TryGetValue(index, out var title);
                // Example: with ChannelsCount 4 and index 1 already reserving, the projection
                // produces entries for indices 0, 2 and 3, each titled from the cache or null.
                return new ChannelDescriptionApi(Index: index, Title: title);
            })
            .ToArray();
           
        // The array is fully built before returning, so the response does not depend on the caches
        // after this point.
        return Ok(channels);
    }

    /// <summary>
    /// Admin-only list of servers configured as backups, combined with their live connection state.
    /// </summary>
    [HttpGet("backupServers")]
    [Authorize(Policy = "AdminRoleRequirements")]
    public async Task<ActionResult<IReadOnlyList<API.VideoServersApi.ServersListEntry>>> GetBackupServersAsync()
    {
        // Same error-list pattern as the other reads: storage failures are recorded, not thrown.
        ErrorsList               errors      = new ErrorsList();
        using REPORTERS.IRepositoryReporter reporter    = _reportersFactory.CreateRepositoryReporter(errors: errors);
        // Only the stored list decides which servers appear; being connected affects an entry's
        // contents, not its presence.
        var                      backupServers
                                             = await _channelsReservingConfigStorage.GetBackupVideoServersAsync(reporter, HttpContext.RequestAborted);

        if (errors.HasErrors) return errors.BuildResult(0);

        // A single snapshot of connected servers is taken per request, so all entries in the list
        // reflect the same connection state.
        var converter = new VideoServerConverter(_connectedServers.GetSnapshot(), _titlesCache, _addressesCache);
        // The Select is deferred, so each conversion runs when the response is serialized.
        // TryGetLastError is passed as a method group so every entry can carry that server's last
        // connection error.
        var result = backupServers.Select(s => converter.ToServersListEntry(s, _connectedServers.TryGetLastError));
        
        return Ok(result);
    }

    /// <summary>
    /// Same shape as the backup list, but fed by the storage query for servers that can be made
    /// backups.
    /// </summary>
    [HttpGet("backupableServers")]
    [Authorize(Policy = "AdminRoleRequirements")]
    public async Task<ActionResult<IReadOnlyList<API.VideoServersApi.ServersListEntry>>> GetBackupableServersAsync()
    {
        ErrorsList               errors      = new ErrorsList();
        using REPORTERS.IRepositoryReporter reporter    = _reportersFactory.CreateRepositoryReporter(errors: errors);
        var                      backupableServers
                                             = await _channelsReservingConfigStorage.GetBackupableVideoServersAsync(reporter, HttpContext.RequestAborted);

        if (errors.HasErrors) return errors.BuildResult(0);

        // A fresh snapshot per request, as in the backup list, so entries share one view of
        // connection state.
        var converter = new VideoServerConverter(_connectedServers.GetSnapshot(), _titlesCache, _addressesCache);
        // Deferred like the other server lists; entries are produced during serialization.
        var result = backupableServers.Select(s => converter.ToServersListEntry(s, _connectedServers.TryGetLastError));
        
        return Ok(result);
    }

    /// <summary>
    /// Admin-only replacement of the backup server list with the given server ids.
    /// </summary>
    [HttpPut("backupServers")]
    [Authorize(Policy = "AdminRoleRequirements")]
    public async Task<ActionResult> UpdateBackupVideoServersAsync(IReadOnlyList<VideoServerId> backupVideoServers)
    {
        // This write uses the dedicated channel-reserving config reporter, so validation problems
        // specific to backup servers land in this list.
        ErrorsList               errors           = new ErrorsList();
        using IChannelReservingConfigReporter reporter = _reportersFactory.CreateChannelReservingConfigReporter(errors);

        // The whole list is handed to storage in one call; what storage does with duplicates or
        // unknown ids is decided there.
        await _channelsReservingConfigStorage.UpdateBackupVideoServers(backupVideoServers, reporter, HttpContext.RequestAborted);

        if (errors.HasErrors) return errors.BuildResult(0);

        // 204 with no body means the storage call recorded no errors.
        return NoContent();
    }

    /// <summary>
    /// Admin-only list of servers whose channels can be reserved, without any channel detail.
    /// </summary>
    [HttpGet("reservableServers")]
    [Authorize(Policy = "AdminRoleRequirements")]
    public async Task<ActionResult<IReadOnlyList<API.VideoServersApi.ServersListEntry>>> GetReservableServersAsync()
    {
        ErrorsList               errors      = new ErrorsList();
        using REPORTERS.IRepositoryReporter reporter    = _reportersFactory.CreateRepositoryReporter(errors: errors);
        var                      reservableServers
                                             = await _channelsReservingConfigStorage.GetReservableVideoServersAsync(reporter, HttpContext.RequestAborted);

        // On failure, none of the servers are converted.
        if (errors.HasErrors) return errors.BuildResult(0);

        var converter = new VideoServerConverter(_connectedServers.GetSnapshot(), _titlesCache, _addressesCache);
        // Same deferred conversion as the other server lists.
        var result = reservableServers.Select(s => converter.ToServersListEntry(s, _connectedServers.TryGetLastError));
        
        return Ok(result);
    }

    /// <summary>
    /// Shares its method name with the previous action, but has its own route and a required
    /// channelTitle query value. It returns reservable servers paired with their unreserved
    /// channels whose titles contain that text.
    /// </summary>
    [HttpGet("filteredReservableServers")]
    [Authorize(Policy = "AdminRoleRequirements")]
    public async Task<ActionResult<IReadOnlyList<API.ChannelsReservingApi.FilteredVideoServersTreeItem>>> GetReservableServersAsync([FromQuery] [BindRequired] string channelTitle)
    {
        // Matching uses string.Contains with its default ordinal, case-sensitive comparison. Every
        // title reaching this check has already been given a fallback name.
        bool IsSubstringOfChannelTitle(ChannelDescriptionApi channel) => channel.Title.Contains(channelTitle);
        
        // This list and reporter cover only the reservable-servers read; the loop below replaces
        // the list for each server.
        ErrorsList               errors      = new ErrorsList();
        using REPORTERS.IRepositoryReporter reporter    = _reportersFactory.CreateRepositoryReporter(errors: errors);
        
        // Same storage query as the unfiltered reservable list, so both endpoints start from the
        // same servers.
        var reservableServers = await _channelsReservingConfigStorage.GetReservableVideoServersAsync(reporter, HttpContext.RequestAborted);

        if (errors.HasErrors) return errors.BuildResult(0);

        // The converter's snapshot is taken once before the loop, while the per-server
        // TryGetServerInfo below queries the watcher again separately.
        var converter = new VideoServerConverter(_connectedServers.GetSnapshot(), _titlesCache, _addressesCache);
        // Filled in storage order; servers are only ever skipped, never reordered.
        var results = new List<API.ChannelsReservingApi.FilteredVideoServersTreeItem>();
        
        foreach (var server in reservableServers)
        {
            // Before its channels are listed and its entry is built, a server that is not currently
            // connected is skipped: without its channel count its channels cannot be listed.
            if (!_connectedServers.TryGetServerInfo(server.ServerId, out var serverInfo)) continue;

            // Each server gets a fresh error list and reporter. If one server's channel lookup
            // fails, the whole request ends with that error rather than skipping the server.
            errors      = new ErrorsList();
            using REPORTERS.IRepositoryReporter innerReporter    = _reportersFactory.CreateRepositoryReporter(errors: errors);
            
            // One storage read per connected server, awaited in sequence, so the request cost
            // grows with the number of reservable servers.
            var reservingChannels = await _channelsReservingConfigStorage.GetReservingChannelsDescriptionsAsync(server.ServerId, innerReporter, HttpContext.RequestAborted);

            if (errors.HasErrors) return errors.BuildResult(0);

            // Built fresh per server, so indices are only excluded on the server where they are
            // already reserving.
            var reservingChannelsIndices = reservingChannels.Select(r => r.Channel.Index).ToList();
            // Titles are looked up per server, as channel indices only identify a channel within
            // one server.
            var channelsTitles = _titlesCache.GetChannelsTitlesCache(server.ServerId);
            
            var channels = Enumerable.Range(0, serverInfo.ChannelsCount)
                .Select(i => (uint)i)
                .Where(index => !reservingChannelsIndices.Contains(index))
                .Select(index =>
                {
                    // The return value is ignored; title stays null when the cache has no entry,
                    // and the fallback below replaces it.
                    channelsTitles.TryGetValue(index, out var title);
                    
                    // A channel with no cached title gets a name from the localized template
                    // before filtering, so untitled channels can still match a search. The
                    // template receives the one-based number, so index 0 is shown as channel 1.
                    return new ChannelDescriptionApi(Index: index, Title: title ?? string.Format(_reportersFactory.Localization.DefaultChannelNameTemplate, index + 1));
                })
                .Where(IsSubstringOfChannelTitle)
                .ToList();

            // Servers with no channels matching the search are left out of the result entirely.
            if(channels.Count == 0) continue;

            // Example: if a server has untitled channels 0 and 1 and a reserving channel 2, and
            // only channel 0's generated name contains the search text, the tree item carries
            // channel 0 alone.
            var serverTreeItemWithChannels = converter.ToFilteredVideoServersTreeItem(server, _connectedServers.TryGetLastError, channels);
            
            // Only servers with at least one match reach this point.
            results.Add(serverTreeItemWithChannels);
        }
        
        // An empty list with 200 is returned when no server has a matching channel or none is
        // connected.
        return Ok(results);
    }
    
    /// <summary>
    /// Open to any authenticated user, not only admins; channel access is narrowed by archive
    /// permissions instead. Channels come from repeated "c" query values, such as c=0&amp;c=3.
    /// </summary>
    [Authorize(Policy = "DenyAnonymousAuthorizationRequirement")]
    [HttpGet("history")]
    public async Task<ActionResult<IReadOnlyList<ChannelReservingRecord>>> GetHistoryAsync([FromQuery] [BindRequired] VideoServerId      serverId,
                                                                                           [FromQuery(Name = "c")] [BindRequired] IReadOnlyList<uint> channelsIndexes,
                                                                                           [FromQuery] [BindRequired] DateTime        start,
                                                                                           [FromQuery] [BindRequired] DateTime        end)
    {
        // The user name may be null when the identity has none; the reporter is still created so
        // claim failures are recorded.
        ErrorsList                         errors   = new ErrorsList();
        using IAuthorizedUserOperationReporter reporter = _reportersFactory.CreateAuthorizedUserOperationReporter(userName:     User.Identity?.Name,
                                                                                                         errors: errors,
                                                                                                         logLevel:        LogLevel.Error);
        // The user id must come from the claims before permissions can be checked. On failure the
        // reporter has already filled errors, and the result is 401.
        if (!ClaimsIdentityHelper.TryExtractUserId(User, out var userId, reporter)) return errors.BuildResult(StatusCodes.Status401Unauthorized);
        // userId is nullable from the extraction, and .Value is only reached after it succeeded.
        PermissionsChecksHelper.CheckPermissionsResult checkResult = await CheckUserHasPermissionsFor(userId.Value,
                                                                                                      serverId,
                                                                                                      channelsIndexes,
                                                                                                      HttpContext.RequestAborted);

        // MemberNotNullWhen on Success lets ErrorResult be returned here without a null check. It
        // holds either a bad-request result for an empty list or Forbidden.
        if (!checkResult.Success) return checkResult.ErrorResult;
        // Server time is taken only after the permission check passes. A server that is away
        // has none known, and the program's own time stands in for it.
        if (!_timesService.TryGetServerTime(serverId, out DateTime nowTime)) nowTime = _timesService.GetOwnTime();
        
        // A new error list is used for the storage read, so only errors from the history read
        // decide the result below.
        errors                            = new ErrorsList();
        using REPORTERS.IRepositoryReporter repositoryReporter = _reportersFactory.CreateRepositoryReporter(errors: errors);
        // Only the channels that passed the permission check are read, not everything the caller
        // requested.
        var                             history = await _channelsReservingHistoryStorage.ReadHistoryAsync(serverId,
                                                                                                   checkResult.Channels,
                                                                                                   new(Start:  start,
                                                                                                       End:    end),
                                                                                                   nowTime,
                                                                                                   repositoryReporter,
                                                                                                   HttpContext.RequestAborted);

        // Only errors from the history read are checked here, since the list was replaced after
        // the permission step.
        if (errors.HasErrors) return errors.BuildResult(0);
        
        // The records are returned as storage produced them; this method does not filter or sort
        // them further.
        return Ok(history);
    }

    /// <summary>
    /// Same flow as the range history endpoint, but storage gets a single time instead of a start
    /// and end.
    /// </summary>
    [Authorize(Policy = "DenyAnonymousAuthorizationRequirement")]
    [HttpGet("history/nearby")]
    public async Task<ActionResult<IReadOnlyList<ChannelReservingRecord>>> GetNearbyHistoryAsync([FromQuery] [BindRequired] VideoServerId      serverId,
                                                                                                 [FromQuery(Name = "c")] [BindRequired] IReadOnlyList<uint> channelsIndexes,
                                                                                                 [FromQuery] [BindRequired] DateTime        time)
    {
        // Same reporter setup as the range history read, tied to the caller's user name.
        ErrorsList                         errors   = new ErrorsList();
        using IAuthorizedUserOperationReporter reporter = _reportersFactory.CreateAuthorizedUserOperationReporter(userName:     User.Identity?.Name,
                                                                                                                   errors: errors,
                                                                                                                   logLevel:        LogLevel.Error);
        // A missing or unreadable user id claim stops the request with 401 before any permission
        // or storage work.
        if (!ClaimsIdentityHelper.TryExtractUserId(User, out var userId, reporter)) return errors.BuildResult(StatusCodes.Status401Unauthorized);
    
        // Permissions are checked against archive playback, the same rule the range history uses.
        PermissionsChecksHelper.CheckPermissionsResult checkResult = await CheckUserHasPermissionsFor(userId.Value,
                                                                                                      serverId,
                                                                                                      channelsIndexes,
                                                                                                      HttpContext.RequestAborted);

        // As in the range history, a failed check returns its own result unchanged.
        if (!checkResult.Success) return checkResult.ErrorResult;
        
        // The fallback to own time keeps the read possible while the server is away.
        if (!_timesService.TryGetServerTime(serverId, out DateTime nowTime)) nowTime = _timesService.GetOwnTime();
        
        // Replacing the list keeps claim or permission errors from leaking into the storage
        // outcome.
        errors                            = new ErrorsList();
        using REPORTERS.IRepositoryReporter repositoryReporter = _reportersFactory.CreateRepositoryReporter(errors: errors);
        // The time argument is named for clarity; nowTime and the rest follow positionally.
        var                             history = await _channelsReservingHistoryStorage.ReadNearbyHistoryAsync(serverId,
                                                                                                          checkResult.Channels,
                                                                                                          time: time,
                                                                                                          nowTime,
                                                                                                          repositoryReporter,
                                                                                                          HttpContext.RequestAborted);

        // Storage failures here override any records already returned.
        if (errors.HasErrors) return errors.BuildResult(0);
        
        return Ok(history);
    }
    
    /// <summary>
    /// Returns per-channel days that have history; no time range is taken, only the chosen current
    /// time.
    /// </summary>
    [Authorize(Policy = "DenyAnonymousAuthorizationRequirement")]
    [HttpGet("historyDays")]
    public async Task<ActionResult<IReadOnlyList<DaysOfChannelHistory>>> GetHistoryDaysAsync([FromQuery] [BindRequired] VideoServerId serverId,
                                                                                                         [FromQuery(Name = "c")] [BindRequired] IReadOnlyList<uint> channelsIndexes)
    {
        // Same reporter setup as the other history endpoints.
        ErrorsList                         errors   = new ErrorsList();
        using IAuthorizedUserOperationReporter reporter = _reportersFactory.CreateAuthorizedUserOperationReporter(userName:     User.Identity?.Name,
                                                                                                                   errors: errors,
                                                                                                                   logLevel:        LogLevel.Error);
        // Same 401 path as the other history endpoints.
        if (!ClaimsIdentityHelper.TryExtractUserId(User, out var userId, reporter)) return errors.BuildResult(StatusCodes.Status401Unauthorized);
    
        // Again checks archive playback, so all three history endpoints share one permission rule.
        PermissionsChecksHelper.CheckPermissionsResult checkResult = await CheckUserHasPermissionsFor(userId.Value,
                                                                                                      serverId,
                                                                                                      channelsIndexes,
                                                                                                      HttpContext.RequestAborted);

        // A failed check returns bad request for an empty list, or Forbidden.
        if (!checkResult.Success) return checkResult.ErrorResult;
        
        // The same server-time fallback is used, so day boundaries are judged against the server
        // clock when it is known.
        if (!_timesService.TryGetServerTime(serverId, out DateTime nowTime)) nowTime = _timesService.GetOwnTime();
        
        // New list so only the day-history read decides the result below.
        errors                            = new ErrorsList();
        using REPORTERS.IRepositoryReporter repositoryReporter = _reportersFactory.CreateRepositoryReporter(errors: errors);
        
        // Only the permitted channels are passed, as in the other history reads.
        var history = await _channelsReservingHistoryStorage.ReadDaysHistoryAsync(serverId,
                                                                                  checkResult.Channels,
                                                                                  nowTime,
                                                                                  repositoryReporter,
                                                                                  HttpContext.RequestAborted);

        // A storage error replaces the days result entirely.
        if (errors.HasErrors) return errors.BuildResult(0);
        
        return Ok(history);
    }

    /// <summary>
    /// Shared gate for the three history endpoints. It always checks archive playback and turns an
    /// empty result into a failure.
    /// </summary>
    private async Task<PermissionsChecksHelper.CheckPermissionsResult> CheckUserHasPermissionsFor(UserId                userId,
                                                                                                  VideoServerId        serverId,
                                                                                                  IReadOnlyList<uint>  channelsIndexes,
                                                                                                  CancellationToken    cancellationToken)
    {
        // An empty channel list is rejected as a bad request before any permission lookup.
        // Otherwise an empty list would come back as zero allowed channels and be reported as
        // Forbidden.
        if (channelsIndexes.Count == 0) return new(Success: false, Channels: [], ErrorResult: ErrorsFactory.BadRequestResult(_reportersFactory.Localization.ChannelsListIsEmptyError));
        
        // A new helper is built per call and bound to this user id; it holds no state beyond its
        // constructor arguments.
        var result = await new PermissionsChecksHelper(userId,
                                                 _authenticationService,
                                                 _permissionsRepository,
                                                 _reportersFactory
        )
            .CheckUserHasArchivePermissionsFor(serverId,
                                               channelsIndexes,
                                               cancellationToken);

        // Partial access is not an error: the result carries only the allowed channels. Only when
        // none of the requested channels is allowed does the whole request become Forbidden.
        if (result.Channels.Count == 0) return new(Success: false, Channels: [], ErrorResult: ErrorsFactory.Forbidden(_reportersFactory.Localization));

        // Every helper failure carries an empty channel list and so ends at the Forbidden line
        // above. Reaching here means success with at least one channel.
        return result;
    }

    /// <summary>
    /// Binds one user id to the permission services. Its two public checks differ only in which
    /// flag they test at server and channel level, and both share one private routine.
    /// </summary>
    internal class PermissionsChecksHelper
    {
        /// <summary>
        /// When Success is false, ErrorResult is non-null, which the MemberNotNullWhen attribute
        /// tells the compiler. Callers can return it directly.
        /// </summary>
        public sealed record CheckPermissionsResult([property: MemberNotNullWhen(false, "ErrorResult")] bool Success,
                                                    IReadOnlyList<uint>      Channels,
                                                    ActionResult?            ErrorResult
        );

        /// <summary>
        /// The user whose permissions are checked; it is fixed for the helper's lifetime.
        /// </summary>
        private readonly UserId                       _userId;
        private readonly IAuthenticationService       _authenticationService;
        /// <summary>
        /// Source of the user's combined server and per-channel permissions.
        /// </summary>
        private readonly IVideoServersPermissionsService _permissions;
        /// <summary>
        /// Used to create reporters for each lookup and to reach localized error text.
        /// </summary>
        private readonly IWebApiReportersFactory      _reportersFactory;

        /// <summary>
        /// Stores its arguments as given; no lookups happen until a check method is called.
        /// </summary>
        public PermissionsChecksHelper(UserId                       userId,
                                       IAuthenticationService       authenticationService,
                                       IVideoServersPermissionsService permissionsRepository,
                                       IWebApiReportersFactory      reportersFactory)
        {
            _userId                 = userId;
            _authenticationService  = authenticationService;
            _permissions            = permissionsRepository;
            _reportersFactory       = reportersFactory;
        }

        /// <summary>
        /// Requires CanConnect both on the server and on each requested channel.
        /// </summary>
        public Task<CheckPermissionsResult> CheckUserHasConnectPermissionsFor(VideoServerId       serverId, 
                                                                              IEnumerable<uint>  channelsIndexes, 
                                                                              CancellationToken  cancellationToken)
        {
            return CheckUserHasPermissionsFor(serverId,
                                              channelsIndexes,
                                              (p) => p.CanConnect,
                                              (p) => p.CanConnect,
                                              cancellationToken);
        }

        /// <summary>
        /// Requires CanPlayArchive both on the server and on each requested channel; this is the
        /// check the history endpoints use.
        /// </summary>
        public Task<CheckPermissionsResult> CheckUserHasArchivePermissionsFor(VideoServerId       serverId,
                                                                              IEnumerable<uint>  channelsIndexes,
                                                                              CancellationToken  cancellationToken)
        {
            return CheckUserHasPermissionsFor(serverId,
                                              channelsIndexes,
                                              (p) => p.CanPlayArchive,
                                              (p) => p.CanPlayArchive,
                                              cancellationToken);
        }

        /// <summary>
        /// Steps run in a fixed order: admin shortcut, user lookup, server permissions lookup,
        /// server-level flag, then per-channel filtering. Any failure before the last step returns
        /// an empty channel list.
        /// </summary>
        private async Task<CheckPermissionsResult> CheckUserHasPermissionsFor(VideoServerId                             serverId,
                                                                              IEnumerable<uint>                         channelsIndexes,
                                                                              Func<IPermissions, bool>                  checkServer,
                                                                              Func<IChannelPermissions, bool>           checkChannel,
                                                                              CancellationToken                         cancellationToken)
        {
            // Administrators get every requested channel back unchecked, without loading the user
            // or server permissions, and out-of-range indices are not removed for them.
            if (_authenticationService.IsAdmin(_userId)) return new(Success: true, 
                                                                    Channels: channelsIndexes.ToList(), 
                                                                    ErrorResult: null);
            
            // Collects errors from the user lookup only; the list is replaced before the
            // permissions lookup.
            ErrorsList errors = new ErrorsList();
            // The user reporter is scoped to this block, so it is disposed whether the method
            // returns early or at the end.
            using (IUserOperationReporter userReporter = 
                   _reportersFactory.CreateUserOperationReporter(_userId, errors, LogLevel.Error))
            {
                // The user is loaded by id, and its identity id, not _userId directly, is then
                // used for the permissions lookup.
                AuthenticatedUser<EnterpriseRoles>? user = await _authenticationService.TryGetUserByIdAsync(_userId,
                                                                     userReporter,
                                                                     cancellationToken);
            
                // When the user cannot be loaded, the error result is built from what the user
                // reporter collected.
                if (user is null) return new(Success: false, Channels: Array.Empty<uint>(), ErrorResult: errors.BuildResult(0));

                // The error list is replaced so that the server-permissions failure is reported on
                // its own.
                errors = new ErrorsList();
                // A separate reporter tied to both the user and the server records failures of the
                // permissions lookup.
                using (IServerPermissionsCompositionReporter serverReporter = 
                       _reportersFactory.CreateServerPermissionsCompositionReporter(_userId, serverId, errors, LogLevel.Error))
                {
                    // The returned composition holds server-level permissions and a list of
                    // channel permissions indexed by channel number.
                    ServerPermissions? permissions = await _permissions.TryGetServerPermissionsCompositionAsync(user.Identity.Id,
                                                                                                          serverId,
                                                                                                          serverReporter,
                                                                                                          cancellationToken);

                    // The error result comes from what the server reporter recorded in the fresh
                    // list.
                    if (permissions is null) return new(Success: false, 
                                                        Channels: Array.Empty<uint>(), 
                                                        ErrorResult: errors.BuildResult(0));

                    // Lacking the server-level permission denies every channel, whatever the
                    // individual channel permissions say.
                    if (!checkServer(permissions.Server)) return new(Success: false, 
                                                                     Channels: Array.Empty<uint>(), 
                                                                     ErrorResult: ErrorsFactory.Forbidden(_reportersFactory.Localization));

                    // A channel is kept only if its index falls inside the permissions list and
                    // its permission passes; indices past the end are dropped silently rather than
                    // failing. With three channel entries, a request for 0, 2 and 5 can return at
                    // most 0 and 2. The count check runs first, so the int cast is only reached
                    // for indices below the count.
                    var result = channelsIndexes.Where(channelIndex => permissions.Channels.Count > channelIndex && checkChannel(permissions.Channels[(int)channelIndex])).ToList();
                    
                    // Success is reported even when no channel passed, so an empty list here is
                    // not an error to this helper; the controller's wrapper turns it into
                    // Forbidden.
                    return new(Success: true, 
                               Channels: result, 
                               ErrorResult: null);
                }
            }
        }
    }
}
