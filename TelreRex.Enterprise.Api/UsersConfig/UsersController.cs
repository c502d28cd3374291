/*
 * Serves the user-administration HTTP API under api/Users. It covers the user tree and name
 * search, adding, updating, moving and deleting users, their local security settings, per-server
 * permissions for video, analytics and NVR servers, online users, and cache upkeep. Each action
 * builds its own error list and creates a disposable reporter from the injected factory, bound to
 * that list. It then calls one repository or service with the reporter and the request's abort
 * token, and answers Ok or NoContent on success, or errors.BuildResult() when the call signals
 * failure by null, false or recorded errors. The controller's own fields are read-only injected
 * services, so actions share nothing but those services.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Api.Servers.Converters;
using TelreRex.Enterprise.Api.UsersConfig.Converters;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.SDK.API.UsersApi;
using TelreRex.Enterprise.SDK.Core;
using TelreRex.Enterprise.SDK.Models.LocalSecurityApi;
using TelreRex.Enterprise.SDK.Models.PermissionsApi;
using TelreRex.Enterprise.SDK.Models.UsersApi;
using TelreRex.Enterprise.SDK.SwaggerPublishingAttributes;
using User = TelreRex.Enterprise.SDK.API.UsersApi.User;

namespace TelreRex.Enterprise.Api.UsersConfig
{
    /// <summary>
    /// Routes resolve to api/Users, because the [controller] token takes the class name without its
    /// Controller suffix. The class-level Authorize demands the Bearer scheme for every action, and
    /// each action adds its own policy, which must pass as well. With ApiController, a missing
    /// BindRequired parameter is rejected with 400 before an action body runs.
    /// </summary>
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [Route("api/[controller]")]
    [SwaggerPublishingEnabled]
    [SwaggerPublishingCategory(UsersTag.Category)]
    [SwaggerPublishingTag(UsersTag.Name, UsersTag.Description)]
    public sealed class UsersController : ControllerBase
    {
        /// <summary>
        /// Live view of connected video servers. The video permissions action asks it whether a
        /// server is connected and for its channel count, and the video server listing converts
        /// entries against a snapshot of it.
        /// </summary>
        private readonly IConnectedVideoServersWatcher _connectedVideoServers;
        /// <summary>
        /// Source of the connected-users map, read by the online-users listing and by the existence
        /// check.
        /// </summary>
        private readonly IConnectedUsersWatcher _connectedUsers;
        /// <summary>
        /// Main store behind most actions: tree and search, add, update, delete, move, local
        /// security, identity lookups and cache refresh.
        /// </summary>
        private readonly IUsersRepository _usersRepository;
        /// <summary>
        /// Read only by the video server listing, for a user's roles and for each role's video
        /// server ids.
        /// </summary>
        private readonly IRolesRepository _rolesRepository;
        /// <summary>
        /// Configured video servers. This list is read for the per-user video server view and
        /// passed, with the analytics and NVR repositories, to the online-users enrichment.
        /// </summary>
        private readonly IVideoServersConfigurationRepository _videoServersRepository;
        private readonly IAnalyticsServersConfigurationRepository _analyticsServersRepository;
        private readonly INvrServersConfigurationRepository _nvrServersRepository;
        /// <summary>
        /// Composes a user's video permissions, either for one server or for a set of channels.
        /// </summary>
        private readonly IVideoServersPermissionsService _videoServersPermissionsRepository;
        /// <summary>
        /// Composes a user's permissions on one analytics server.
        /// </summary>
        private readonly IAnalyticsServersPermissionsService _analyticsServersPermissionsRepository;
        /// <summary>
        /// Composes a user's permissions on one NVR server.
        /// </summary>
        private readonly INvrServersPermissionsService _nvrServersPermissionsRepository;
        /// <summary>
        /// Title lookup for video servers, handed to the list converter and to the permissions
        /// response builders.
        /// </summary>
        private readonly ITitlesCache<VideoServerId> _videoServersTitlesCache;
        /// <summary>
        /// Address lookup used only when converting video server list entries.
        /// </summary>
        private readonly IServerAddressesCache<VideoServerId> _serverAddressesCache;
        /// <summary>
        /// Per video server table from server-side user indexes to users, read only by the names
        /// matching action.
        /// </summary>
        private readonly IUserIdsMatches _userIdsMatches;
        /// <summary>
        /// Creates the per-operation reporters bound to an error list. It also supplies the
        /// localized messages used in the direct 400 and disconnected replies.
        /// </summary>
        private readonly IWebApiReportersFactory _reportersFactory;

        /// <summary>
        /// Dependencies come from the container. The reporters factory arrives typed for this
        /// controller and is kept as the IWebApiReportersFactory that every action uses. The
        /// constructor only stores references and calls nothing.
        /// </summary>
        public UsersController(IConnectedVideoServersWatcher connectedVideoServers,
                               IConnectedUsersWatcher connectedUsers,
                               IUsersRepository usersRepository,
                               IRolesRepository rolesRepository,
                               IVideoServersConfigurationRepository videoServersRepository,
                               IAnalyticsServersConfigurationRepository analyticsServersRepository,
                               INvrServersConfigurationRepository nvrServersRepository,
                               IVideoServersPermissionsService videoServersPermissionsRepository,
                               IAnalyticsServersPermissionsService analyticsServersPermissionsRepository,
                               INvrServersPermissionsService nvrServersPermissionsRepository,
                               ITitlesCache<VideoServerId> videoServersTitlesCache,
                               IServerAddressesCache<VideoServerId> serverAddressesCache,
                               IUserIdsMatches userIdsMatches,
                               ITypedWebApiReportersFactory<UsersController> reportersFactory)
        {
            _connectedVideoServers = connectedVideoServers;
            _connectedUsers = connectedUsers;
            _usersRepository = usersRepository;
            _rolesRepository = rolesRepository;
            _videoServersRepository = videoServersRepository;
            // Assignment order differs from parameter order; each line is independent, so
            // reordering them changes nothing.
            _videoServersPermissionsRepository = videoServersPermissionsRepository;
            _videoServersTitlesCache = videoServersTitlesCache;
            _analyticsServersRepository = analyticsServersRepository;
            _analyticsServersPermissionsRepository = analyticsServersPermissionsRepository;
            _nvrServersRepository = nvrServersRepository;
            _nvrServersPermissionsRepository = nvrServersPermissionsRepository;
            _serverAddressesCache = serverAddressesCache;
            _userIdsMatches = userIdsMatches;
            _reportersFactory = reportersFactory;
        }

        #region Destination capabilities

        /// <summary>
        /// Answers GET api/Users/Capabilities synchronously, since only a property of the users
        /// repository is read and no reporter or error list is involved.
        /// </summary>
        [HttpGet("Capabilities")]
        [Authorize(policy: "AdminRoleRequirements")]
        [SwaggerPublishingMethodDocumentation(Label = "User Repository", Description = """

        *_**Права:**_

        Пользователь должен обладать правами администратора.

        """)]
        [SwaggerPublishingMethodNote(NoteType.Remark, V1TypesConvention.UpgradedFromAlias, "GET /userconfig")]
        public ActionResult<UserRepositoryCapabilities> GetCapabilities()
        {
            // Returns the repository's own capability description unchanged.
            return Ok(_usersRepository.Capabilities);
        }

        #endregion

        #region Storage hierarchy

        /// <summary>
        /// Answers GET api/Users/tree, with an optional objectGuid query value naming the group to
        /// expand.
        /// </summary>
        [HttpGet("tree")]
        [Authorize(policy: "AdminRoleRequirements")]
        [SwaggerPublishingMethodDocumentation(Label = "Get Users Tree Node", Description = """
        warning:
        Не доделан.

        Получить структуру пользователей

        *_**Права:**_

        Пользователь должен обладать правами администратора.

        """)]
        [SwaggerPublishingMethodNote(NoteType.Remark, V1TypesConvention.UpgradedFromAlias, "{domain_endpoint}/videoservers/tree (method and response is the same)")]
        public async Task<ActionResult<IReadOnlyList<UsersTreeItem>>> GetTreeItemsAsync(
            [FromQuery] [SwaggerPublishingDocumentation(Description = "Идентификатор группы пользователей")] UserGroupId? objectGuid)
        {
            // A fresh error list for this request; the reporter below writes into it, and the
            // outcome is decided from it alone.
            var errors = new ErrorsList(16);
            // The reporter is tied to the requested group id, so failures are reported against
            // that group. Using var disposes it when the method returns, after the response has
            // been built.
            using var reporter = _reportersFactory.CreateUserGroupOperationReporter(objectGuid, errors);
            // Errors are checked instead of the result because the repository reports failures
            // through the reporter; a null group id requests the tree from its root.
            var tree = await _usersRepository.GetTreeItemAsync(objectGuid, reporter, HttpContext.RequestAborted);
            // The converter runs only on an error-free read, so a tree is never converted after a
            // reported failure.
            return errors.HasErrors
                ? errors.BuildResult()
                : Ok(UserTreeNodeConverter.ToTreeItems(tree));
        }

        /// <summary>
        /// Answers GET api/Users on the bare route, where the filter query value drives a name
        /// search over users.
        /// </summary>
        [HttpGet]
        [Authorize(policy: "AdminRoleRequirements")]
        [SwaggerPublishingMethodDocumentation(Label = "Get Users Query Tree Node", Description = """
        warning:
        Не доделан.

        Получить структуру пользователей по запросу поиска

        *_**Права:**_*

        Пользователь должен обладать правами администратора.

        """)]
        [SwaggerPublishingMethodNote(NoteType.Remark, V1TypesConvention.UpgradedFromAlias, "{domain_endpoint}/videoservers/tree?filter= (method and response is the same)")]
        public async Task<ActionResult<FilteredUsersTreeItem>> GetUsersByNameAsync(
            [FromQuery] [SwaggerPublishingDocumentation(Description = "Текст, по которому осуществляется поиск пользователей")] string filter)
        {
            // Null and empty filters are both rejected before any reporter is created;
            // whitespace-only text is passed through to the search.
            if (string.IsNullOrEmpty(filter))
                return ErrorsFactory.BadRequestResult(_reportersFactory.Localization.FilterEmptyError);

            // Same error flow as the tree action, but no group id is known for a search.
            var errors = new ErrorsList(16);
            // The reporter is therefore created with only the error list, passed by name.
            using var reporter = _reportersFactory.CreateUserGroupOperationReporter(errors: errors);
            // The search gets the filter text unchanged and the request's abort token, so a client
            // disconnect can cancel it.
            var treeItems = await _usersRepository.GetUsersByNameAsync(filter, reporter, HttpContext.RequestAborted);

            // Search results go through their own converter and are shaped as one
            // FilteredUsersTreeItem rather than a list of tree items.
            return errors.HasErrors
                ? errors.BuildResult()
                : Ok(UserTreeNodeConverter.ToFilteredTreeItems(treeItems));
        }

        #endregion

        #region Users management

        /// <summary>
        /// Answers GET api/Users/{userId}/VideoServers: every configured video server, each flagged
        /// by whether any of the user's roles grants it. Example: servers A, B and C, with role R1
        /// holding [A] and role R2 holding [A, D], give A configured and B and C not. D is dropped
        /// because it is not in the configured list.
        /// </summary>
        [HttpGet("{userId}/VideoServers")]
        [Authorize(policy: "AdminRoleRequirements")]
        [SwaggerPublishingMethodDocumentation(Label = "Get Users Roles Servers", Description = """

        Получить список всех видеосерверов, которые доступны пользователю с его ролями

        *_**Права:**_*

        Пользователь должен обладать правами администратора.

        """)]
        [SwaggerPublishingMethodNote(NoteType.Remark, V1TypesConvention.UpgradedFromAlias, "{domain_endpoint}/users/{userId}/videoservers (method and response is the same)")]
        public async Task<ActionResult<IReadOnlyList<VideoServersListEntry>>> GetVideoServersAsync(UserId userId)
        {
            // One error list is shared by the repository, role-search and per-role reporters, so
            // whichever step fails, its messages end up in the same result.
            var errors = new ErrorsList(16);
            using var repositoryReporter = _reportersFactory.CreateRepositoryReporter(errors);
            // Reads the configured servers, not only the connected ones. This list fixes both
            // which entries the response holds and their order, since the final Select keeps it.
            // ToDictionary below throws on a repeated ServerId, so each server must appear once.
            var videoServers = await _videoServersRepository.GetAllAsync(repositoryReporter, HttpContext.RequestAborted);
            // A null list means the repository reported a failure into errors; an empty list is
            // valid and yields an empty response after the role checks.
            if (videoServers == null)
                return errors.BuildResult();

            // Failures while searching the user's roles are logged at Error level.
            using var searchReporter = _reportersFactory.CreateSearchAllRolesForUserReporter(errors, logLevel: LogLevel.Error);
            // Each role comes back as a pair whose first element is the role id used in the loop
            // below; the second element is ignored.
            var roles = await RoleHelper.TryGetAllRolesForUserAsync(_rolesRepository, userId, searchReporter, HttpContext.RequestAborted);
            // Null roles means the search failed; a user with no roles gets a non-null empty
            // collection and every server comes back as not configured.
            if (roles == null)
                return errors.BuildResult();

            // Every known video server starts as not configured; the role loop below only ever
            // sets entries to true, so a server reached through any role is marked configured.
            var configuredMap = videoServers.ToDictionary(s => s.ServerId, _ => false);
            // Roles are read one after another and the first role whose server list cannot be read
            // aborts the whole request with the errors gathered so far, rather than returning a
            // partial map.
            foreach (var (roleId, _) in roles)
            {
                // The role reporter is declared inside the loop body, so each one is disposed at
                // the end of its iteration, before the next role is read.
                using var roleReporter = _reportersFactory.CreateRoleOperationReporter(roleId, errors);
                // Awaited one role at a time, so a user with many roles costs one repository call
                // per role.
                var serverIds = await _rolesRepository.TryGetVideoServersAsync(roleId, roleReporter, HttpContext.RequestAborted);
                if (serverIds == null) return errors.BuildResult();
                // A role may name a server absent from the configured list; the indexer then adds
                // a new key, but the response is built only from videoServers, so such ids never
                // reach the client.
                foreach (var id in serverIds)
                    configuredMap[id] = true;
            }

            // The connected-servers snapshot is taken once, so every entry is converted against
            // the same view even if servers connect or drop while the list is built.
            var converter = new VideoServerConverter(_connectedVideoServers.GetSnapshot(), _videoServersTitlesCache, _serverAddressesCache);
            // TryGetValue guards against servers missing from the map; with the map built from the
            // same list every lookup hits, and the flag defaults to false otherwise.
            var response = videoServers.Select(identity => converter.ToVideoServersListEntry(identity, configuredMap.TryGetValue(identity.ServerId, out var configured) && configured)).ToList();

            // ToList above has already run every conversion, so the list is complete when it is
            // handed back.
            return Ok(response);
        }

        /// <summary>
        /// Answers GET api/Users/{userId}/permissions/video, with a required serverId query value.
        /// Example: a connected server with a composition returns the built composition. A
        /// connected server reported as not found returns empty permissions sized by its channel
        /// count.
        /// </summary>
        [HttpGet("{userId}/permissions/video")]
        [SwaggerPublishingMethodDocumentation(Label = "Get Users Video Server Permissions", Description = """
        Получить права пользователя для видеосервера

        *_**Права:**_*

        Пользователь должен обладать правами администратора.

        """)]
        [SwaggerPublishingMethodNote(NoteType.Remark, V1TypesConvention.UpgradedFromAlias, "{domain_endpoint}/users/{userId}/?serverId= (get video server permissions)")]
        [Authorize(policy: "AdminRoleRequirements")]
        public async Task<ActionResult<VideoServerPermissions>> GetVideoServerPermissions(
                                                                  UserId userId,
                                                                  [FromQuery] [BindRequired]
                                                                  [SwaggerPublishingDocumentation(Description = "Идентификатор видеосервера")]
                                                                  VideoServerId serverId)
        {
            // The server must be connected before anything else, because the empty-permissions
            // fallback below reads ChannelsCount from this snapshot; a disconnected server returns
            // the disconnected error without querying permissions.
            if (!_connectedVideoServers.TryGetServerInfo(serverId, out var serverInfo))
                return ErrorsFactory.ServerDisconnected(_reportersFactory.Localization);

            // Captured by the lambda given to the wrapper, so the callback can set it during the
            // awaited call; it is read only after the await.
            var serverNotFound = false;
            var errors = new ErrorsList(16);
            // The wrapper combines the per-server reporter and the role-search reporter; its
            // callback flips serverNotFound so that a missing server can be told apart from a real
            // failure after the call returns null.
            using var reporter = new ServerPermissionsCompositionReporterWrapper<VideoServerId>(
                                                 _reportersFactory.CreateServerPermissionsOperationReporter<VideoServerId>(
                                                 serverId, errors, logLevel: LogLevel.Error),
                                                 _reportersFactory.CreateSearchAllRolesForUserReporter(errors, logLevel: LogLevel.Error),
                                                 _ => serverNotFound = true);
            // Three outcomes follow: a composition; null with serverNotFound set; or null with the
            // failure recorded in errors.
            var response = await _videoServersPermissionsRepository.TryGetServerPermissionsCompositionAsync(userId, serverId,
                                                                    reporter, HttpContext.RequestAborted);
            if (response != null)
            {
                // The full response is built by RolesController's static builder from the
                // composition. The connected-servers watcher and the titles cache fill in the
                // server details.
                var result = RolesController.BuildServerPermissionsResponse(serverId, response, _connectedVideoServers, _videoServersTitlesCache);
                return Ok(result);
            }

            // Если на сервере нет прав - возвращаем пустой набор прав, если сервер удалён - с правильно проставленными channelIndex и признакам isDeleted каналов
            if (serverNotFound)
            {
                // The count comes from the server info captured by the connection check at the
                // top, not from a new read.
                var channelsCount = serverInfo.ChannelsCount;
                var result = RolesController.BuildEmptyServerPermissionsResponse(serverId, channelsCount, _videoServersTitlesCache);
                return Ok(result);
            }

            // Если сервер подключён, а прав нет - код не должен исполняться в нормальном состоянии
            return errors.BuildResult();
        }

        /// <summary>
        /// Answers POST api/Users/{userId}/permissions/video/channels, with the channel list in the
        /// body. Unlike the other video actions, it also admits external services. Each channel id
        /// carries its own server id and index, and the reporter is the multi-server composition
        /// kind, with no single server bound to it.
        /// </summary>
        [HttpPost("{userId}/permissions/video/channels")]
        [SwaggerPublishingMethodDocumentation(Label = "Get Users Video Server Permissions", Description = """
        Получить права пользователя для запрошенных каналов

        *_**Права:**_*

        Пользователь должен обладать правами администратора или быть внешней службой.

        """)]
        [Authorize(policy: "AdminOrExternalServiceRoleRequirements")]
        public async Task<ActionResult<IReadOnlyList<ChannelsPermissionsResponseItem>>> GetVideoServerChannelsPermissions(
                                                                                                                  UserId userId,
                                                                                                                  [FromBody] [BindRequired]
                                                                                                                  [SwaggerPublishingDocumentation(Description = "Индексы каналов на видеосервере")]
                                                                                                                  IReadOnlyList<VideoServerChannelId> channels)
        {
            var errors = new ErrorsList(16);
            // Composition failures are logged at Error level.
            using var reporter = _reportersFactory.CreateServersPermissionsCompositionReporter<VideoServerId>(errors, logLevel: LogLevel.Error);
            // The result is read as pairs, each keyed by an internal channel id and holding that
            // channel's permission value.
            var response = await _videoServersPermissionsRepository.TryGetChannelsPermissionsCompositionAsync(userId,
                                                                     channels, reporter, HttpContext.RequestAborted);
            // A null result means the composition failed and the reporter filled errors; otherwise
            // each channel key is converted to the public channel id type.
            return response != null
                    ? Ok(response.Select(pair => new ChannelsPermissionsResponseItem(ToVideoServerChannelId(pair.Key),
                                                                                     pair.Value)))
                    : errors.BuildResult();
        }

        /// <summary>
        /// Answers GET api/Users/{userId}/permissions/analytics, with a required serverId query
        /// value. No connection check precedes the query, since the not-found fallback uses no live
        /// server data.
        /// </summary>
        [HttpGet("{userId}/permissions/analytics")]
        [SwaggerPublishingMethodDocumentation(Label = "Get Users Analytics Server Permissions", Description = """
        Получить права пользователя для сервера видеоаналитики

        *_**Права:**_*

        Пользователь должен обладать правами администратора.

        """)]
        [SwaggerPublishingMethodNote(NoteType.Remark, V1TypesConvention.UpgradedFromAlias, "{domain_endpoint}/users/{userId}/?serverId= (get analytics server permissions)")]
        [Authorize(policy: "AdminRoleRequirements")]
        public async Task<ActionResult<AnalyticsServerPermissions>> GetAnalyticsServerPermissions(
                                                                        UserId userId,
                                                                        [FromQuery] [BindRequired]
                                                                        [SwaggerPublishingDocumentation(Description = "Идентификатор сервера видеоаналитики")]
                                                                        AnalyticsServerId serverId)
        {
            // Set only by the wrapper's not-found callback; it stays false for every other
            // failure.
            var serverNotFound = false;
            var errors = new ErrorsList(16);
            // Here the per-server reporter is the composition kind, bound to both the user id and
            // the server id.
            using var reporter = new ServerPermissionsCompositionReporterWrapper<AnalyticsServerId>(
                                                 _reportersFactory.CreateServerPermissionsCompositionReporter<AnalyticsServerId>(
                                                 userId, serverId, errors, logLevel: LogLevel.Error),
                                                 _reportersFactory.CreateSearchAllRolesForUserReporter(errors, logLevel: LogLevel.Error),
                                                 _ => serverNotFound = true);
            var response = await _analyticsServersPermissionsRepository.TryGetServerPermissionsCompositionAsync(userId, serverId,
                                                                        reporter, HttpContext.RequestAborted);
            // A composition is returned as is, with no conversion.
            if (response != null) return Ok(response);
            // A missing analytics server answers 200 with the default value of
            // AnalyticsServerPermissions, so clients must accept that default as "no permissions".
            return serverNotFound
                    ? Ok(default(AnalyticsServerPermissions))
                    : errors.BuildResult();
        }

        /// <summary>
        /// Answers GET api/Users/{userId}/permissions/nvr, with a required serverId query value. It
        /// is open to administrators and external services.
        /// </summary>
        [HttpGet("{userId}/permissions/nvr")]
        [SwaggerPublishingMethodDocumentation(Label = "Get Users NVR Server Permissions", Description = """
        Получить права пользователя для сервера видеоаналитики

        *_**Права:**_*

        Пользователь должен обладать правами администратора или внешней службы.

        """)]
        [Authorize(policy: "AdminOrExternalServiceRoleRequirements")]
        public async Task<ActionResult<NvrServerPermissions>> GetNvrServerPermissions(
                                                              UserId userId,
                                                              [FromQuery] [BindRequired]
                                                              [SwaggerPublishingDocumentation(Description = "Идентификатор NVR сервера")]
                                                              NvrServerId serverId)
        {
            // Same not-found flag as in the analytics action, set only by the wrapper's callback.
            var serverNotFound = false;
            var errors = new ErrorsList(16);
            // As in the analytics action, the per-server reporter is the composition kind, bound
            // to the user id and the NVR server id.
            using var reporter = new ServerPermissionsCompositionReporterWrapper<NvrServerId>(
                                                 _reportersFactory.CreateServerPermissionsCompositionReporter<NvrServerId>(
                                                 userId, serverId, errors, logLevel: LogLevel.Error),
                                                 _reportersFactory.CreateSearchAllRolesForUserReporter(errors, logLevel: LogLevel.Error),
                                                 _ => serverNotFound = true);
            var response = await _nvrServersPermissionsRepository.TryGetServerPermissionsCompositionAsync(userId, serverId,
                                                                  reporter, HttpContext.RequestAborted);
            // For a missing NVR server an explicit response is built with the default role and no
            // right to create orders, instead of a null body.
            if (response == null)
                return serverNotFound
                        ? Ok(new NvrServerPermissions(default(NvrServerRole), CanCreateOrders: false))
                        : errors.BuildResult();

            // A found composition is returned without conversion.
            return Ok(response);
        }

        /// <summary>
        /// Answers GET api/Users/NamesMatching, mapping server-side user indexes on one video
        /// server to user names. The ids come from repeated query keys such as ids=1&amp;ids=2.
        /// </summary>
        [HttpGet("NamesMatching")]
        [Authorize(policy: "AdminRoleRequirements")]
        [SwaggerPublishingMethodDocumentation(Label = "Users Names By Indexes", Description = """

        Получить имена пользователей по индексам сервера. Только пользователи, загружавшиеся с сервера и ставшие облачными пользователями, будут представлены в ответе.

        *_**Права:**_*

        Пользователь должен обладать правами администратора.

        """)]
        [SwaggerPublishingMethodNote(NoteType.Remark, V1TypesConvention.UpgradedFromAlias, "GET /UsersMatching/NamesMatching")]
        public async Task<ActionResult<IReadOnlyDictionary<UInt32, String>>> NamesMatchingAsync(
                                                                                 [FromQuery] [BindRequired]
                                                                                 [SwaggerPublishingDocumentation(Description = "Идентификатор видеосервера")]
                                                                                 VideoServerId videoServerId,
                                                                                 [FromQuery] [BindRequired]
                                                                                 [SwaggerPublishingDocumentation(Description = "Индексы интересующих пользователей")]
                                                                                 IReadOnlyList<UInt32> ids)
        {
            var errors = new ErrorsList(16);
            // The match-table reporter is bound to the video server and logs at Error level,
            // because no index can be resolved without the table.
            using var reporter = _reportersFactory.CreateServerOperationReporter(videoServerId, errors, logLevel: LogLevel.Error);
            // Fetches the whole index-to-user table for the server at once; false means it could
            // not be read, and the request fails with its errors.
            if (!_userIdsMatches.TryGetAllMatches(videoServerId, reporter, out var indexUserMap))
                return errors.BuildResult();

            // A fresh list replaces the first one so that only per-user lookup failures below
            // decide the outcome; the match-table step has already succeeded.
            errors = new ErrorsList(16);
            // Keyed by the requested index, so the response echoes the client's own numbering.
            var result = new Dictionary<UInt32, String>();
            // Indexes are handled in query order, one awaited lookup at a time. Example: ids [5,
            // 7, 5] with a table holding only 5 looks up the user for 5 twice, skips 7, and
            // returns one entry for 5.
            foreach (var id in ids)
            {
                // Indexes with no match are skipped silently, so the response holds only indexes
                // that resolve to a user.
                if (!indexUserMap.TryGetValue(id, out var userId))
                    continue;

                // Per-user failures are logged at Information level because one unreadable user
                // does not fail the request while others resolve.
                using var userReporter = _reportersFactory.CreateUserOperationReporter(userId, errors,
                                                                                       logLevel: LogLevel.Information);
                // Only the identity is fetched; its user name is the one value kept.
                var identity = await _usersRepository.TryGetUserIdentityByIdAsync(userId, userReporter,
                                                                                  HttpContext.RequestAborted);
                // TryAdd keeps the first name when the same index appears twice in the query, so
                // duplicates cannot throw.
                if (identity != null) result.TryAdd(id, identity.UserName.Name);
            }

            // Errors fail the request only when nothing was resolved; for example 3 indexes with 1
            // failing lookup and 2 names return 200 with the 2 names.
            return (errors.HasErrors && result.Count == 0) ? errors.BuildResult() : Ok(result);
        }

        /// <summary>
        /// Answers POST api/Users and returns the created user. The response is built from the
        /// subject the repository hands back, not from the request.
        /// </summary>
        [HttpPost]
        [Authorize(policy: "AdminRoleRequirements")]
        [SwaggerPublishingMethodDocumentation(Label = "Add User", Description = """

        Добавить пользователя. Производится поиск пользователя на всех подключённых внешних ресурсах аутентификации и авторизации.

        *_**Права:**_*

        Пользователь должен обладать правами администратора.

        """)]
        [SwaggerPublishingMethodNote(NoteType.Remark, V1TypesConvention.UpgradedFromAlias, "POST /users")]
        public async Task<ActionResult<User>> AddUserAsync(
                                                 [FromBody] [BindRequired]
                                                 [SwaggerPublishingDocumentation(Description = "Пользователь")]
                                                 AddUserRequest user)
        {
            // Checked before parsing, since the name is handed straight to UserName.Parse; a
            // missing profile name is later replaced by an empty string.
            if (String.IsNullOrEmpty(user.UserName))
                return BadRequest(_reportersFactory.Localization.NullUserName);

            // The reporter is created without a user id, since the user does not exist yet.
            var errors = new ErrorsList(16);
            using var reporter = _reportersFactory.CreateCreateOrUpdateUserReporter(errors: errors);
            // Password and group id are passed through unchanged, whether or not they were sent.
            var subject = await _usersRepository.TryAddUserAsync(UserName.Parse(user.UserName), user.Password,
                                                  user.GroupId, user.ProfileName ?? String.Empty, reporter, HttpContext.RequestAborted);
            // The response id is the internal id of the new identity, and the profile name and
            // auth-server flag come from the stored properties.
            return subject != null
                    ? Ok(new User(subject.UserIdentity.Id.InternalId, subject.UserIdentity.UserName.Name,
                                  subject.Properties.ProfileName, subject.Properties.UseAuthServer))
                    : errors.BuildResult();
        }

        /// <summary>
        /// Answers PATCH api/Users/{userId}. Any of name, password, profile name and auth-server
        /// flag may be sent, and the request built here carries no roles.
        /// </summary>
        [HttpPatch("{userId}")]
        [Authorize(policy: "AdminRoleRequirements")]
        [SwaggerPublishingMethodDocumentation(Label = "Update User", Description = """

        Обновить свойства существующего пользователя.

        <note type="important">Роли пользователя в разделе прав НЕ обновляются. Для обновления ролей пользователя используйте <seealso href="../Files/Api/UsersConfig/Endpoints/UsersController.cs#79503" qualifyHint="false">PUT /roles/{roleId}/users</seealso>.</note>

        *_**Права:**_*

        Пользователь должен обладать правами администратора.

        """)]
        [SwaggerPublishingMethodNote(NoteType.Remark, V1TypesConvention.UpgradedFromAlias, "PATCH /users (there is no userId in the path in the old version)")]
        public async Task<IActionResult> UpdateAsync(
                                             UserId userId,
                                             [FromBody] [BindRequired]
                                             [SwaggerPublishingDocumentation(Description = "Новые свойства пользователя")]
                                             UpdateUserRequest user)
        {
            // Null fields mean "leave unchanged"; local security is passed as null here, so this
            // endpoint never touches it and it is set only through the localSecurity endpoint.
            var request = new UserPropertiesUpdateRequest(user.UserName != null ? UserName.Parse(user.UserName) : null,
                                                          user.Password,
                                                          new SubjectPropertiesUpdateRequest(user.ProfileName, user.UseAuthServer, null));
            var errors = new ErrorsList(16);
            // The reporter is bound to the user id and is the same kind used when a user is
            // created.
            using var reporter = _reportersFactory.CreateCreateOrUpdateUserReporter(userId, errors);
            var result = await _usersRepository.TryUpdateUserAsync(userId, request, reporter, HttpContext.RequestAborted);
            // Success gives 204 with no body; false means the repository recorded the reason in
            // errors.
            return result ? NoContent() : errors.BuildResult();
        }

        /// <summary>
        /// Answers DELETE api/Users/{userId}.
        /// </summary>
        [HttpDelete("{userId}")]
        [Authorize(policy: "AdminRoleRequirements")]
        [SwaggerPublishingMethodDocumentation(Label = "Remove User", Description = """

        Удалить пользователя не может быть внешняя служба или пользователь с отключённым пользовательским кэшем.

        *_**Права:**_*

        Пользователь должен обладать правами администратора.

        """)]
        [SwaggerPublishingMethodNote(NoteType.Remark, V1TypesConvention.UpgradedFromAlias, "DELETE /users/{userId}")]
        public async Task<IActionResult> DeleteAsync(UserId userId)
        {
            var errors = new ErrorsList(16);
            using var reporter = _reportersFactory.CreateUserOperationReporter(userId, errors, logLevel: LogLevel.Error);
            // Refusals and failures both come back as false, with the reason recorded through the
            // reporter at Error level.
            var result = await _usersRepository.TryDeleteUserAsync(userId, reporter, HttpContext.RequestAborted);
            return result ? NoContent() : errors.BuildResult();
        }

        /// <summary>
        /// Answers POST api/Users/UpdateCache by asking the repository to refresh its user cache.
        /// </summary>
        [HttpPost("UpdateCache")]
        [Authorize(policy: "AdminRoleRequirements")]
        [SwaggerPublishingMethodDocumentation(Label = "Update External Users Cache", Description = """

        Обновить кэш пользователей.

        *_**Права:**_*

        Пользователь должен обладать правами администратора.

        """)]
        [SwaggerPublishingMethodNote(NoteType.Remark, V1TypesConvention.UpgradedFromAlias, "POST /users/cache")]
        public async Task<IActionResult> UpdateCacheAsync()
        {
            // No reporter is passed, so this endpoint always answers 204 unless the call throws.
            await _usersRepository.UpdateCacheAsync(HttpContext.RequestAborted);
            return NoContent();
        }

        /// <summary>
        /// Answers GET api/Users/online: the connected users, passed through the users converter
        /// together with the three server repositories and the users repository.
        /// </summary>
        [HttpGet("online")]
        [Authorize(policy: "AdminRoleRequirements")]
        [SwaggerPublishingMethodDocumentation(Label = "Get Online Users", Description = """

        Получить информацию обо всех подключённых к сети пользователей.

        *_**Права:**_*

        Пользователь должен обладать правами администратора.

        """)]
        public async Task<ActionResult<IReadOnlyList<ConnectedUser>>> GetOnlineUsersAsync()
        {
            // No reporter is made here; the error list and the factory are both handed to the
            // converter.
            var errors = new ErrorsList(16);
            // The connected-users map is read once, at call time, and passed in.
            var result = await UsersConverter.TryEnrichOnlineUsersAsync(_connectedUsers.GetUsersMap(), _videoServersRepository,
                                                _analyticsServersRepository, _nvrServersRepository, _usersRepository, errors,
                                                _reportersFactory, HttpContext.RequestAborted);
            // Null marks failure, and the error list then holds the reasons.
            return result != null ? Ok(result) : errors.BuildResult();
        }

        /// <summary>
        /// Answers GET api/Users/{userId}/localSecurity.
        /// </summary>
        [HttpGet("{userId}/localSecurity")]
        [Authorize(policy: "AdminRoleRequirements")]
        [SwaggerPublishingMethodDocumentation(Label = "Get Users Local Security", Description = """

        Получить текущие настройки локальной защиты пользователя.

        *_**Права:**_*

        Пользователь должен обладать правами администратора.

        """)]
        [SwaggerPublishingMethodNote(NoteType.Remark, V1TypesConvention.UpgradedFromAlias, "GET /users/{userId}/localSecurity")]
        public async Task<ActionResult<LocalSecurity>> GetLocalSecurityAsync(UserId userId)
        {
            var errors = new ErrorsList(16);
            using var reporter = _reportersFactory.CreateUserOperationReporter(userId, errors, logLevel: LogLevel.Error);
            // The full user is read because local security sits in its properties. A missing or
            // unreadable user yields null and recorded errors.
            var user = await _usersRepository.TryGetUserByIdAsync(userId, reporter, HttpContext.RequestAborted);
            if (user == null)
                return errors.BuildResult();

            // Converted from the stored properties to the public LocalSecurity model.
            return Ok(SubjectLocalSecurityConverter.Convert(user.Properties.LocalSecurity));
        }

        /// <summary>
        /// Answers PATCH api/Users/{userId}/localSecurity, with the new settings in the body.
        /// </summary>
        [HttpPatch("{userId}/localSecurity")]
        [Authorize(policy: "AdminRoleRequirements")]
        [SwaggerPublishingMethodDocumentation(Label = "Set Users Local Security", Description = """

        Обновить настройки локальной защиты пользователя.

        *_**Права:**_*

        Пользователь должен обладать правами администратора.

        """)]
        [SwaggerPublishingMethodNote(NoteType.Remark, V1TypesConvention.UpgradedFromAlias, "PATCH /users/{userId}/localSecurity")]
        public async Task<ActionResult> SetLocalSecurityAsync(
            UserId userId,
            [FromBody] [BindRequired]
            [SwaggerPublishingDocumentation(Description = "Новые настройки локальной защиты пользователя")]
            LocalSecurityUpdateRequest newLocalSecurity)
        {
            var errors = new ErrorsList(16);
            using var reporter = _reportersFactory.CreateCreateOrUpdateUserReporter(userId, errors);
            // The request body is converted to the stored form before the update request is
            // assembled.
            var localSecurity = LocalSecurityConverter.Convert(newLocalSecurity);
            // Name, password, profile and auth-server flag are all null so that only local
            // security changes through the shared update path.
            var request = new UserPropertiesUpdateRequest(userName: null, password: null,
                                                          new SubjectPropertiesUpdateRequest(null, null, localSecurity));
            var result = await _usersRepository.TryUpdateUserAsync(userId, request, reporter, HttpContext.RequestAborted);
            // 204 on success, recorded errors otherwise, the same as the general update.
            return result ? NoContent() : errors.BuildResult();
        }

        /// <summary>
        /// Answers POST api/Users/CheckForExistence, which clears server connections held by users
        /// who no longer exist. The steps run in order: cache refresh, snapshot of connected users,
        /// existence check.
        /// </summary>
        [HttpPost("CheckForExistence")]
        [Authorize(policy: "AdminRoleRequirements")]
        [SwaggerPublishingMethodDocumentation(Label = "Purge Non-Existent Users From Server Connections", Description = """

        Удалить подключения к серверам для облачных пользователей которые более не существуют.
        
        Будет произведена попытка обновить кэш подключённых к сервера пользователей. Если такая попытка не будет успешна, то при использовании базы данных пользователей локального домена ДО - выполнение метода закончится неуспехом. При использовании Active Directory, уже недоступного пользователя в процессе проверки не существования, будет оставлен подключённым до тех пор, пока запрос на обновлние уже кэшированных Active Directory не выполнится успешно.

        *_**Права:**_*

        Пользователь должен обладать правами администратора.

        """)]
        [SwaggerPublishingMethodNote(NoteType.Remark, V1TypesConvention.UpgradedFromAlias, "POST /users/validate")]
        public async Task<ActionResult> CheckForExistenceAsync()
        {
            // The cache is refreshed first so the existence check runs against current user data;
            // the refresh result is not checked, and the check proceeds regardless.
            await _usersRepository.UpdateCacheAsync(HttpContext.RequestAborted);

            var errors = new ErrorsList(16);
            // The snapshot is taken after the refresh has been awaited.
            var usersMap = _connectedUsers.GetUsersMap();
            // The reporter covers a whole set of users rather than one user.
            using var reporter = _reportersFactory.CreateUsersOperationReporter(errors);
            // Only enterprise users from the connected-users snapshot are checked; the id list is
            // materialised before the async call so it does not depend on the live map.
            await _usersRepository.CheckConnectedUserStillExist(usersMap.EnterpriseUsers.Select(x => x.UserId).ToList(),
                                                                reporter, HttpContext.RequestAborted);
            // Success is decided only by reported errors, since the check itself returns no value.
            return errors.HasErrors ? errors.BuildResult() : NoContent();
        }

        /// <summary>
        /// Answers PATCH api/Users/{userId}/group, with the target in the groupId query value.
        /// BindRequired makes the key itself mandatory.
        /// </summary>
        [HttpPatch("{userId}/group")]
        [Authorize(policy: "AdminRoleRequirements")]
        [SwaggerPublishingMethodDocumentation(Label = "Move User to Group", Description = """

        Переместить пользователя в другую группу. Доступно только для групп для внутреннего хранилища паролей.

        *_**Права:**_*

        Пользователь должен обладать правами администратора.

        """)]
        [SwaggerPublishingMethodNote(NoteType.Remark, V1TypesConvention.UpgradedFromAlias, "PATCH /users/ID/group&groupID=ID")]
        public async Task<ActionResult<Boolean>> MoveUserToGroupAsync(
                                                  UserId userId,
                                                  [FromQuery(Name = "groupId")] [BindRequired]
                                                  [SwaggerPublishingDocumentation(Description = "Идентификатор группы")]
                                                  UserGroupId? groupId)
        {
            var errors = new ErrorsList(16);
            // The reporter is bound to both the user id and the target group id.
            using var reporter = _reportersFactory.CreateMoveUserToGroupReporter(userId, groupId, errors);
            // The group id may be null; it is passed through as is and the repository decides what
            // a null target means.
            return await _usersRepository.TryMoveUserToGroupAsync(userId, groupId, reporter, HttpContext.RequestAborted)
                   ? NoContent()
                   : errors.BuildResult();
        }
        #endregion

        /// <summary>
        /// Maps the internal channel id to the public type by copying its server id and channel
        /// index.
        /// </summary>
        private static VideoServerChannelId ToVideoServerChannelId(ChannelId<VideoServerId> channel)
        {
            // Field-by-field copy. The generic server type is fixed to VideoServerId, so only
            // video channel ids pass through here.
            return new VideoServerChannelId(channel.ServerId, channel.Index);
        }
    }
}
