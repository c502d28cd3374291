/*
 * Serves the role administration HTTP API: role listing and CRUD, role relations, local security
 * settings, cache refresh, and per-role access permissions for video, analytics and NVR servers.
 * Nearly every action follows one pattern: create an ErrorsList, wrap it in a reporter from the
 * factory, pass that reporter to a repository call, and on a null or false result (or HasErrors)
 * return the list's BuildResult, otherwise Ok or NoContent. The permission actions combine stored
 * permissions with live connection snapshots and titles caches. When a server simply has no stored
 * permissions, the read actions return empty permissions rather than an error, using a wrapper
 * reporter that raises a local flag.
 */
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
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.SDK.API.RolesApi;
using TelreRex.Enterprise.SDK.Models.LocalSecurityApi;
using TelreRex.Enterprise.SDK.Models.PermissionsApi;
using AccessLevel = TelreRex.Enterprise.Domain.Shared.Security.AccessLevel;
using ChannelPermissions = TelreRex.Enterprise.Domain.Shared.Security.ChannelPermissions;
using Permissions = TelreRex.Enterprise.Domain.Shared.Security.Permissions;
using ServerPermissions = TelreRex.Enterprise.Domain.Shared.Security.ServerPermissions;
using VideoChannelPermissions = TelreRex.Enterprise.SDK.Models.PermissionsApi.VideoChannelPermissions;

namespace TelreRex.Enterprise.Api.UsersConfig
{
    /// <summary>
    /// Every action needs a caller authenticated with the Bearer scheme who satisfies the
    /// AdminRoleRequirements policy, and the [controller] token makes the base route api/Roles.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize(AuthenticationSchemes = "Bearer",
        Policy = "AdminRoleRequirements")]
    public sealed class RolesController : ControllerBase
    {
        /// <summary>
        /// Size argument for every ErrorsList created here; CheckForExistenceAsync doubles it
        /// because two reporters write into one shared list.
        /// </summary>
        private const int ErrorsCount = 16;

        /// <summary>
        /// Persistent configuration sources: roles, and the configured video, analytics and NVR
        /// servers.
        /// </summary>
        private readonly IRolesRepository _rolesRepository;
        private readonly IVideoServersConfigurationRepository _videoServersRepository;
        private readonly IAnalyticsServersConfigurationRepository _analyticsServersRepository;
        private readonly INvrServersConfigurationRepository _nvrServersRepository;
        /// <summary>
        /// Live connection state, read either as snapshots or by single lookups while building
        /// responses.
        /// </summary>
        private readonly IConnectedVideoServersWatcher _connectedVideoServers;
        private readonly IConnectedAnalyticsServersWatcher _connectedAnalyticsServers;
        private readonly IConnectedNvrServersWatcher _connectedNvrServers;
        /// <summary>
        /// Titles and addresses used to name servers and channels in video server responses.
        /// </summary>
        private readonly ITitlesCache<VideoServerId> _videoServersTitlesCache;
        private readonly IConnectedUsersWatcher _connectedUsers;
        private readonly IServerAddressesCache<VideoServerId> _serverAddressesCache;
        private readonly IWebApiReportersFactory _reportersFactory;

        /// <summary>
        /// The typed factory is stored in the untyped field and used only through that field.
        /// </summary>
        public RolesController(IRolesRepository rolesRepository,
            IVideoServersConfigurationRepository videoServersRepository,
            IAnalyticsServersConfigurationRepository analyticsServersRepository,
            INvrServersConfigurationRepository nvrServersRepository,
            IConnectedVideoServersWatcher connectedVideoServers,
            IConnectedAnalyticsServersWatcher connectedAnalyticsServers,
            IConnectedNvrServersWatcher connectedNvrServers,
            ITitlesCache<VideoServerId> videoServersTitlesCache,
            IConnectedUsersWatcher connectedUsers,
            IServerAddressesCache<VideoServerId> serverAddressesCache,
            ITypedWebApiReportersFactory<RolesController> reportersFactory)
        {
            _rolesRepository = rolesRepository;
            _videoServersRepository = videoServersRepository;
            _analyticsServersRepository = analyticsServersRepository;
            _nvrServersRepository = nvrServersRepository;
            _connectedVideoServers = connectedVideoServers;
            _connectedAnalyticsServers = connectedAnalyticsServers;
            _connectedNvrServers = connectedNvrServers;
            _videoServersTitlesCache = videoServersTitlesCache;
            _connectedUsers = connectedUsers;
            _serverAddressesCache = serverAddressesCache;
            _reportersFactory = reportersFactory;
        }

        /// <summary>
        /// Получить свойства репозитория, позволяющие понять, какие функции он поддерживает.
        /// </summary>
        [HttpGet("Capabilities")]
        public ActionResult<RolesRepositoryCapabilities> GetCapabilities()
        {
            // Returned as is, with no reporter and no error branch.
            var result = _rolesRepository.Capabilities;

            return Ok(result);
        }

        /// <summary>
        /// Получить страницу ролей по определенному фильтру.
        /// </summary>
        /// <param name="filter">Фильтр по имени роли</param>
        /// <param name="page">Индекс страницы</param>
        /// <param name="limit">Количество элементов на странице</param>
        /// <returns>Страница ролей.</returns>
        [HttpGet]
        public async Task<ActionResult<RolesPage>> GetRolesPageAsync([FromQuery] string? filter,
            [FromQuery] int? page, [FromQuery] int? limit)
        {
            // A single list gathers everything the reporter records, so the HasErrors check below
            // covers the whole repository call.
            var errors = new ErrorsList(ErrorsCount);
            using var reporter = _reportersFactory.CreateRolesOperationReporter(errors,
                logLevel: LogLevel.Error);
            // Errors are detected through the list rather than a null result, so the returned
            // collection is only used once HasErrors is false.
            var roles = await _rolesRepository.GetRolesAsync(filter, reporter, HttpContext.RequestAborted);

            if (errors.HasErrors)
            {
                return errors.BuildResult();
            }

            IEnumerable<RoleDescription> rolesOnPage = roles;

            // Paging applies only when both page and limit are given; if either is missing, every
            // matching role is returned. Example: page=2, limit=10 skips 20 roles and returns the
            // 21st to 30th. Page is zero-based.
            if (page != null && limit != null)
            {
                rolesOnPage = rolesOnPage
                    .Skip(page.Value * limit.Value)
                    .Take(limit.Value);
            }

            var rolesOnPageList = rolesOnPage
                .Select(MapRole)
                .ToList();

            // The total is the count of all roles matching the filter, not the page size, so
            // clients can compute the number of pages.
            var result = new RolesPage(rolesOnPageList, roles.Count);

            return Ok(result);
        }

        /// <summary>
        /// Получить настройки определённой роли.
        /// </summary>
        /// <param name="roleId">Идентификатор роли.</param>
        /// <param name="cancellationToken">Флаг запроса отмены</param>
        /// <returns>Настройки роли.</returns>
        [HttpGet("{roleId}")]
        public async Task<ActionResult<RoleEntry>> GetRoleAsync(
            RoleId roleId,
            CancellationToken cancellationToken)
        {
            // Uses the action's own CancellationToken parameter, whereas the other actions read
            // HttpContext.RequestAborted.
            var errors = new ErrorsList(ErrorsCount);
            using var reporter = _reportersFactory.CreateRoleOperationReporter(roleId, errors);
            var role = await _rolesRepository
                .TryGetRoleFullInfoAsync(roleId, reporter, cancellationToken);

            // A null role means the lookup failed and the reporter has already recorded why.
            if (role == null)
            {
                return errors.BuildResult();
            }

            // A fresh list is used so that only failures from the per-user role lookups decide the
            // outcome of the second phase.
            errors = new ErrorsList(ErrorsCount);
            using var userRolesLookupReporter = _reportersFactory.CreateSearchAllRolesForUserReporter(errors);
            var users = new List<UserRelations>(role.Users.Count);

            // Each member's complete role set is gathered, so the response shows every role a user
            // holds, not just this one.
            foreach (var user in role.Users)
            {
                var roles = await RoleHelper.TryGetAllRolesForUserAsync(_rolesRepository, user.Id,
                    userRolesLookupReporter, cancellationToken);

                // A user whose lookup fails is skipped here, but that failure is recorded, and the
                // check below then rejects the whole response.
                if (roles == null)
                {
                    continue;
                }

                var entry = new UserRelations(user.Id, user.UserName.Name, roles);

                users.Add(entry);
            }

            if (errors.HasErrors)
            {
                return errors.BuildResult();
            }

            // Built from the full role description plus the user relations gathered above.
            var result = new RoleEntry(
                id: role.Description.Identity.Id,
                name: role.Description.Identity.Name,
                profileName: role.Description.Properties.ProfileName,
                useAuthServer: role.Description.Properties.UseAuthServer,
                memberOf: role.Description.MemberOf,
                users: users);

            return Ok(result);
        }

        /// <summary>
        /// Reduces a role description to the flat summary used on list pages: id, name, profile
        /// name, auth-server flag and parent roles.
        /// </summary>
        private static RoleOnPage MapRole(RoleDescription role)
        {
            var roleOnPage = new RoleOnPage(
                role.Identity.Id,
                role.Identity.Name,
                role.Properties.ProfileName,
                role.Properties.UseAuthServer,
                role.MemberOf);

            return roleOnPage;
        }

        /// <summary>
        /// Создать новую роль.
        /// </summary>
        /// <param name="request">Данные для создаваемой роли</param>
        /// <returns>Идентификатор созданной роли</returns>
        [HttpPost]
        public async Task<ActionResult<RoleIdentity>> AddRoleAsync(
            [FromBody][BindRequired] AddRoleRequest request)
        {
            var errors = new ErrorsList(ErrorsCount);
            // No role id exists yet, so the create-or-update reporter gets null in place of one.
            using var reporter = _reportersFactory.CreateCreateOrUpdateRoleReporter(null, errors);
            var roleIdentity = await _rolesRepository.TryAddRoleAsync(request.Name, reporter,
                HttpContext.RequestAborted);
            
            // A null identity means creation failed and the reporter holds the reason; on success
            // the new identity is returned to the caller.
            if (roleIdentity == null)
            {
                return errors.BuildResult();
            }

            return Ok(roleIdentity);
        }
        
        /// <summary>
        /// Обновить отношения роли с другими ролями.
        /// </summary>
        /// <param name="roleId">Идентификатор роли</param>
        /// <param name="request">Запрос с новыми отношениями для роли.</param>
        [HttpPatch("{roleId}/relations")]
        public async Task<IActionResult> UpdateRoleRelationsAsync(RoleId roleId,
            [FromBody][BindRequired] UpdateRoleRelationsRequest request)
        {
            var errors = new ErrorsList(ErrorsCount);
            using var reporter = _reportersFactory.CreateRoleOperationReporter(roleId, errors);
            // Parent roles (MemberOf) and member roles (Members) are handed to the repository
            // together in one relations object.
            var newRelations = new RoleRelations(request.MemberOf, request.Members);

            var succeeded = await _rolesRepository.TryUpdateRoleRelationsAsync(roleId, newRelations,
                reporter, HttpContext.RequestAborted);

            if (!succeeded)
            {
                return errors.BuildResult();
            }

            return NoContent();
        }

        /// <summary>
        /// Обновить свойства роли.
        /// </summary>
        /// <param name="roleId">Идентификатор роли</param>
        /// <param name="request">Запрос с новыми свойствами роли.</param>
        [HttpPatch("{roleId}/properties")]
        public async Task<IActionResult> UpdateRolePropertiesAsync(RoleId roleId,
            [FromBody][BindRequired] UpdateRolePropertiesRequest request)
        {
            var errors = new ErrorsList(ErrorsCount);
            using var reporter = _reportersFactory.CreateCreateOrUpdateRoleReporter(roleId, errors);
            // Fills the name, profile and auth-server fields and leaves LocalSecurity at its
            // default, while SetLocalSecurityAsync does the opposite with the same request type.
            var updateRequest = new RolePropertiesUpdateRequest(
                RoleName: request.RoleName,
                Properties: new SubjectPropertiesUpdateRequest(
                    ProfileName: request.ProfileName, 
                    UseAuthServer: request.UseAuthServer));

            var succeeded = await _rolesRepository.TryUpdateRolePropertiesAsync(roleId, updateRequest,
                reporter, HttpContext.RequestAborted);

            if (!succeeded)
            {
                return errors.BuildResult();
            }

            return NoContent();
        }
        
        /// <summary>
        /// Удалить роль.
        /// </summary>
        /// <param name="roleId">Идентификатор роли</param>
        [HttpDelete("{roleId}")]
        public async Task<IActionResult> DeleteAsync(RoleId roleId)
        {
            var errors = new ErrorsList(ErrorsCount);
            using var reporter = _reportersFactory.CreateRoleOperationReporter(roleId, errors);
            // The repository reports success as a bool; on false the recorded errors become the
            // response.
            var succeeded = await _rolesRepository.TryDeleteRoleAsync(roleId, reporter,
                HttpContext.RequestAborted);

            if (!succeeded)
            {
                return errors.BuildResult();
            }

            return NoContent();
        }

        /// <summary>
        /// Получить настройки локальной безопасности определенной роли.
        /// </summary>
        /// <param name="roleId">Идентификатор роли.</param>
        /// <returns>Настройки локальной безопасности роли.</returns>
        [HttpGet("{roleId}/localSecurity")]
        public async Task<ActionResult<LocalSecurity>> GetLocalSecurityAsync(RoleId roleId)
        {
            var errors = new ErrorsList(ErrorsCount);
            using var reporter = _reportersFactory.CreateRoleOperationReporter(roleId, errors);
            // A plain role lookup is enough here, because only the role's properties are read and
            // member data is not.
            var role = await _rolesRepository.TryGetRoleAsync(roleId, reporter, HttpContext.RequestAborted);
            
            if (role == null)
            {
                return errors.BuildResult();
            }

            var localSecurity = role.Properties.LocalSecurity;

            // The domain local security model is converted to the SDK model before it is returned.
            return Ok(SubjectLocalSecurityConverter.Convert(localSecurity));
        }

        /// <summary>
        /// Установить настройки локальной безопасности определенной роли.
        /// </summary>
        /// <param name="roleId">Идентификатор роли.</param>
        /// <param name="newLocalSecurity">Новой значения локальной безопасности.</param>
        [HttpPatch("{roleId}/localSecurity")]
        public async Task<ActionResult<LocalSecurity>> SetLocalSecurityAsync(
            RoleId roleId,
            [FromBody][BindRequired] LocalSecurityUpdateRequest newLocalSecurity)
        {
            var errors = new ErrorsList(ErrorsCount);
            using var reporter = _reportersFactory.CreateCreateOrUpdateRoleReporter(roleId, errors);

            // Only LocalSecurity is filled; the name, profile and auth-server fields are passed as
            // null.
            var updateRoleRequest = new RolePropertiesUpdateRequest(
                RoleName: null,
                Properties: new SubjectPropertiesUpdateRequest(
                    ProfileName: null,
                    UseAuthServer: null,
                    LocalSecurity: LocalSecurityConverter.Convert(newLocalSecurity)));
            
            var succeeded = await _rolesRepository.TryUpdateRolePropertiesAsync(roleId, updateRoleRequest,
                reporter, HttpContext.RequestAborted);

            return succeeded
                ? NoContent()
                : errors.BuildResult();
        }

        /// <summary>
        /// Обновить кэш доменов на данный момент.
        /// </summary>
        [HttpPost("UpdateCache")]
        public async Task<IActionResult> UpdateCacheAsync()
        {
            // No reporter or error list is involved, so the action returns NoContent unless the
            // call throws.
            await _rolesRepository.UpdateCacheAsync(HttpContext.RequestAborted);
            return NoContent();
        }

        /// <summary>
        /// Проверить, что роли подключённых пользователей всё ещё существуют.
        /// </summary>
        [HttpPost("CheckForExistence")]
        public async Task<ActionResult> CheckForExistenceAsync()
        {
            // Сначала обновим кэш repository.
            await _rolesRepository.UpdateCacheAsync(HttpContext.RequestAborted);

            // Both reporters below write into this one list, so the final HasErrors covers both
            // the per-user role lookups and the existence check.
            var errors = new ErrorsList(2 * ErrorsCount);
            using var searchReporter = _reportersFactory.CreateSearchAllRolesForUserReporter(errors);
            using var reporter = _reportersFactory.CreateRolesOperationReporter(errors);
            
            // Takes a single map of connected users, and only its enterprise users are checked.
            var connectedUsers = _connectedUsers.GetUsersMap();
            
            var enterpriseUsers = connectedUsers.EnterpriseUsers
                .Select(x => x.UserId);

            // A set, so a role shared by several connected users is checked only once.
            var rolesForConnectedUsers = new HashSet<RoleIdentity>();

            foreach (var userId in enterpriseUsers)
            {
                var roles = await RoleHelper.TryGetAllRolesForUserAsync(_rolesRepository, userId,
                    searchReporter, HttpContext.RequestAborted);
                
                // A user whose lookup failed adds nothing, and the loop continues; the failure
                // stays in the shared list.
                if (roles != null)
                {
                    rolesForConnectedUsers.UnionWith(roles);
                }
            }

            // Runs even when some lookups failed, so whatever roles were found are still checked.
            await _rolesRepository.CheckRolesStillExist(rolesForConnectedUsers.ToList(), reporter,
                HttpContext.RequestAborted);

            return errors.HasErrors
                ? errors.BuildResult()
                : NoContent();
        }

        /// <summary>
        /// Получить список видеосерверов, с их разными настройками доступа конкретной роли.
        /// </summary>
        /// <param name="roleId">Идентификатор роли</param>
        [HttpGet("{roleId}/VideoServers")]
        public async Task<ActionResult<IReadOnlyList<VideoServersListEntry>>> GetVideoServersAsync(
            RoleId roleId)
        {
            var errors = new ErrorsList(ErrorsCount);
            using var repositoryReporter =
                _reportersFactory.CreateRepositoryReporter(errors);
            // Starts from every configured video server, so servers without permissions for this
            // role still appear.
            var serverIdentities = await _videoServersRepository.GetAllAsync(repositoryReporter,
                HttpContext.RequestAborted);

            if (serverIdentities == null)
            {
                return errors.BuildResult();
            }

            // This reporter shares the error list with the repository reporter above.
            using var roleReporter = _reportersFactory.CreateRoleOperationReporter(roleId, errors);
            var configuredForRoleServers = await _rolesRepository.TryGetVideoServersAsync(roleId, roleReporter,
                HttpContext.RequestAborted);

            if (configuredForRoleServers == null)
            {
                return errors.BuildResult();
            }

            // One connection snapshot feeds every entry, so the connected state is read from a
            // single moment.
            var converter = new VideoServerConverter(_connectedVideoServers.GetSnapshot(),
                _videoServersTitlesCache, _serverAddressesCache);

            // Each entry is flagged as configured when the role has stored settings for that
            // server.
            var result = serverIdentities
                .Select(identity => converter.ToVideoServersListEntry(identity,
                    configuredForRoleServers.Contains(identity.ServerId)))
                .ToList();

            return Ok(result);
        }

        /// <summary>
        /// Получить настройки доступа пользователей с этой ролью к видеосерверу и всем его подресурсам.
        /// </summary>
        /// <param name="roleId">Идентификатор роли.</param>
        /// <param name="serverId">Идентификатор видеосервера для получения списка ролей доступов</param>
        /// <returns>Прочитанные права доступа. Если права не были написаны, вернутся пустые права.</returns>
        [HttpGet("{roleId}/permissions/video")]
        public async Task<ActionResult<VideoServerPermissions>> GetVideoServerPermissions(
            RoleId roleId,
            [FromQuery, BindRequired] VideoServerId serverId)
        {
            // Runs before any permission read: the empty response needs the live channel count, so
            // a disconnected server is rejected even when permissions are stored.
            if (!_connectedVideoServers.TryGetServerInfo(serverId, out var serverInfo))
            {
                return ErrorsFactory.ServerDisconnected(_reportersFactory.Localization);
            }

            var serverNotFound = false;
            var errors = new ErrorsList(ErrorsCount);

            // The callback sets serverNotFound, and the branch below treats that flag as "no
            // permissions stored for this server yet".
            using var reporter = new ServerPermissionsOperationReporterWrapper<VideoServerId>(
                _reportersFactory.CreateServerPermissionsOperationReporter(serverId, errors),
                _ => serverNotFound = true);

            var permissions = await _rolesRepository.TryGetServerPermissionsAsync(roleId, serverId,
                reporter, HttpContext.RequestAborted);

            // Stored permissions win; the not-found fallback is used only when nothing was
            // returned.
            if (permissions != null)
            {
                var result = BuildServerPermissionsResponse(serverId, permissions, _connectedVideoServers,
                    _videoServersTitlesCache);

                return Ok(result);
            }

            if (serverNotFound)
            {
                // Права для этого сервера ещё не заданы, возвращаются пустые права.

                var channelsCount = serverInfo.ChannelsCount;
                var response = BuildEmptyServerPermissionsResponse(serverId, channelsCount,
                    _videoServersTitlesCache);

                return Ok(response);
            }

            // Reached when the read failed for some reason other than the not-found case.
            return errors.BuildResult();
        }

        /// <summary>
        /// Builds a zero-permission response with one entry per live channel. Example:
        /// channelsCount 3 gives channels 0, 1 and 2, each named from the titles cache or left
        /// null, each with ChannelPermissions.Empty. A count of 0 gives an empty channel list, and
        /// a negative count makes Enumerable.Range throw ArgumentOutOfRangeException. Server and
        /// log permissions are empty, the event access level is the zero level, and txLimit is 0.
        /// </summary>
        internal static VideoServerPermissions BuildEmptyServerPermissionsResponse(
            VideoServerId serverId, int channelsCount,
            ITitlesCache<VideoServerId> titlesCache)
        {
            var channelsTitles = titlesCache.GetChannelsTitlesCache(serverId);
            var channels = Enumerable.Range(0, channelsCount)
                .Select(i => (uint) i)
                .Select(index =>
                    (index,
                        name: channelsTitles.TryGetValue(index, out var name)
                            ? name
                            : null))
                .Select(value => new VideoChannelPermissions(value.index, value.name, ChannelPermissions.Empty))
                .ToList();

            var description = new VideoServerDescription(serverId, titlesCache.GetServerTitle(serverId));

            var response = new VideoServerPermissions(
                serverDescription: description,
                server: Permissions.Empty,
                log: Permissions.Empty,
                channels: channels,
                accessLevelForEvents: AccessLevel.ZeroLevel.ToUserFriendlyValue(),
                txLimit: 0);

            return response;
        }

        /// <summary>
        /// Merges stored permissions with live channel data. The channel count is the larger of the
        /// stored count and, when the server is connected, its live count. Example: 4 stored
        /// channels and 6 live gives channels 0–5, with 4 and 5 set to Empty; 4 stored and 2 live
        /// keeps all 4. When the server is not connected, only the stored count is used.
        /// </summary>
        internal static VideoServerPermissions BuildServerPermissionsResponse(VideoServerId serverId,
            ServerPermissions permissions,
            IConnectedVideoServersWatcher connectedServers,
            ITitlesCache<VideoServerId> titlesCache)
        {
            var channelsTitles = titlesCache.GetChannelsTitlesCache(serverId);

            var channelsCount = permissions.Channels.Count;

            if (connectedServers.TryGetServerInfo(serverId, out var serverInfo))
            {
                if (serverInfo.ChannelsCount > channelsCount)
                {
                    // На сервере больше каналов, чем записано в конфигурации.
                    channelsCount = serverInfo.ChannelsCount;
                }
            }

            var channels = new List<VideoChannelPermissions>(channelsCount);

            for (uint i = 0; i < channelsCount; i++)
            {
                // ElementAtOrDefault yields null past the end of the stored list, and ?? turns
                // that, or any null stored entry, into Empty permissions.
                var channelPermissions = permissions.Channels.ElementAtOrDefault((int) i) ??
                                         ChannelPermissions.Empty;

                var channelName = channelsTitles.TryGetValue(i, out var name)
                    ? name
                    : null;

                var channel = new VideoChannelPermissions(i, channelName, channelPermissions);
                channels.Add(channel);
            }

            var description = new VideoServerDescription(serverId, titlesCache.GetServerTitle(serverId));

            // Server, log, event access level and txLimit come straight from storage; only the
            // channel list is rebuilt.
            var response = new VideoServerPermissions(
                serverDescription: description,
                server: permissions.Server,
                log: permissions.Log,
                channels: channels,
                accessLevelForEvents: permissions.AccessLevelForEvents.ToUserFriendlyValue(),
                txLimit: permissions.TxLimit);

            return response;
        }

        /// <summary>
        /// Установить привилегии ролей доступов к видеосерверу и всем подресурсам.
        /// </summary>
        /// <param name="roleId">Идентификатор роли.</param>
        /// <param name="serverId">Идентификатор видеосервера для установки привилегий к нему и всем подресурсам.</param>
        /// <param name="newPermissions">Новые права доступа.</param>
        [HttpPost("{roleId}/permissions/video")]
        public async Task<ActionResult> SetVideoServerPermissions(
            RoleId roleId,
            [FromQuery, BindRequired] VideoServerId serverId,
            [FromBody, BindRequired] SetVideoServerPermissionsRequest newPermissions)
        {
            var errors = new ErrorsList(ErrorsCount);
            using var reporter = _reportersFactory.CreateServerPermissionsOperationReporter(serverId, errors);
            // The repository receives a function from old to new permissions. The request is
            // overlaid onto the old permissions and the result is normalized, so fields the
            // request leaves out are governed by OverrideWith and never cleared directly here.
            var succeeded = await _rolesRepository.TryAddOrUpdateServerPermissionsAsync(roleId, serverId,
                oldPermissions =>
                {
                    var permissions = ServerPermissionsConverter.OverrideWith(oldPermissions, newPermissions);
                    
                    return ServerPermissionsNormalizer.Normalize(permissions);
                },
                reporter, HttpContext.RequestAborted);

            if (!succeeded)
            {
                return errors.BuildResult();
            }

            return NoContent();
        }
        
        /// <summary>
        /// Получить список серверов аналитик, с их разными настройками доступа конкретной роли.
        /// </summary>
        /// <param name="roleId">Идентификатор роли</param>
        [HttpGet("{roleId}/AnalyticsServers")]
        public async Task<ActionResult<IReadOnlyList<AnalyticsServersListEntry>>> GetAnalyticsServersAsync(
            RoleId roleId)
        {
            var errors = new ErrorsList(ErrorsCount);
            using var repositoryReporter =
                _reportersFactory.CreateRepositoryReporter(errors);
            // Every configured analytics server is listed, including those with no permissions for
            // this role.
            var servers = await _analyticsServersRepository.GetAllAsync(repositoryReporter,
                HttpContext.RequestAborted);

            if (servers == null)
            {
                return errors.BuildResult();
            }
            
            // One connection snapshot is taken before the loop and shared by every entry.
            var connectedServers = _connectedAnalyticsServers.GetSnapshot();
            
            var result = new List<AnalyticsServersListEntry>(servers.Count);

            foreach (var (serverId, address, title) in servers)
            {
                
                var serverNotFound = false;
                
                // A fresh list and flag for each server, so one server's not-found report does not
                // affect the next.
                errors = new ErrorsList(ErrorsCount);
                using var reporter = new ServerPermissionsOperationReporterWrapper<AnalyticsServerId>(
                    _reportersFactory.CreateServerPermissionsOperationReporter(serverId, errors),
                    _ => serverNotFound = true);
                
                var permissions = await _rolesRepository.TryGetServerPermissionsAsync(roleId, serverId,
                    reporter, HttpContext.RequestAborted);
                
                // Any error other than the not-found case aborts the whole listing and returns
                // that server's errors.
                if (errors.HasErrors && !serverNotFound)
                {
                    return errors.BuildResult();
                }


                // A linear search of the snapshot for each server.
                var connected = connectedServers.Any(desc => desc.Id == serverId);

                // Если прав нет, то это не ошибка, а так и выдаётся пустое описание без прав.

                var entry = new AnalyticsServersListEntry(serverId, address, 
                    title, permissions ?? default, connected);
                
                result.Add(entry);
            }

            return Ok(result);
        }
        
        /// <summary>
        /// Получить настройки доступа пользователей с этой ролью к серверу аналитик.
        /// </summary>
        /// <param name="roleId">Идентификатор роли.</param>
        /// <param name="serverId">Идентификатор сервера аналитик для получения списка ролей доступов</param>
        /// <returns>Прочитанные права доступа. Если права не были написаны, вернутся пустые права.</returns>
        [HttpGet("{roleId}/permissions/analytics")]
        public async Task<ActionResult<AnalyticsServerPermissions>> GetAnalyticsServerPermissions(
            RoleId roleId,
            [FromQuery, BindRequired] AnalyticsServerId serverId)
        {
            // Unlike the video variant, there is no connection check, since the empty response
            // needs no live data.
            var serverNotFound = false;
            var errors = new ErrorsList(ErrorsCount);

            using var reporter = new ServerPermissionsOperationReporterWrapper<AnalyticsServerId>(
                _reportersFactory.CreateServerPermissionsOperationReporter(serverId, errors),
                _ => serverNotFound = true);

            var permissions = await _rolesRepository.TryGetServerPermissionsAsync(roleId, serverId,
                reporter, HttpContext.RequestAborted);

            // Stored permissions are returned as is, with no merging with live data.
            if (permissions != null)
            {
                return Ok(permissions);
            }

            if (serverNotFound)
            {
                // Права для этого сервера ещё не заданы, возвращаются пустые права.

                const AnalyticsServerPermissions response = default;

                return Ok(response);
            }

            // Reached only when the read failed for a reason other than the server having no
            // entry.
            return errors.BuildResult();
        }

        /// <summary>
        /// Установить привилегии ролей доступов к серверу аналитик и всем подресурсам.
        /// </summary>
        /// <param name="roleId">Идентификатор роли.</param>
        /// <param name="serverId">Идентификатор сервера аналитик для установки привилегий к нему и всем подресурсам.</param>
        /// <param name="request">Новые права доступа.</param>
        [HttpPost("{roleId}/permissions/analytics")]
        public async Task<ActionResult> SetAnalyticsServerPermissions(
            RoleId roleId,
            [FromQuery, BindRequired] AnalyticsServerId serverId,
            [FromBody, BindRequired] UpdateAnalyticsServerPermissionsRequest request)
        {
            var errors = new ErrorsList(ErrorsCount);
            using var reporter = _reportersFactory.CreateServerPermissionsOperationReporter(serverId, errors);
            // The old permissions are ignored: the request replaces them outright, with no overlay
            // or normalization as in the video variant.
            var succeeded = await _rolesRepository.TryAddOrUpdateServerPermissionsAsync(roleId, serverId,
                _ => request.Permissions, reporter, HttpContext.RequestAborted);

            if (!succeeded)
            {
                return errors.BuildResult();
            }

            return NoContent();
        }
        
        /// <summary>
        /// Получить список NVR-серверов, с их разными настройками доступа конкретной роли.
        /// </summary>
        /// <param name="roleId">Идентификатор роли</param>
        [HttpGet("{roleId}/NvrServers")]
        public async Task<ActionResult<IReadOnlyList<NvrServersListEntry>>> GetNvrServersAsync(
            RoleId roleId)
        {
            var errors = new ErrorsList(ErrorsCount);
            using var repositoryReporter =
                _reportersFactory.CreateRepositoryReporter(errors);
            // Same flow as the analytics listing, applied to NVR servers.
            var servers = await _nvrServersRepository.GetAllAsync(repositoryReporter,
                HttpContext.RequestAborted);

            if (servers == null)
            {
                return errors.BuildResult();
            }
            
            var connectedServers = _connectedNvrServers.GetSnapshot();
            
            var result = new List<NvrServersListEntry>(servers.Count);

            foreach (var (serverId, title) in servers)
            {
                
                var serverNotFound = false;
                
                // A fresh list and flag for each server keep one server's not-found report from
                // leaking into the next.
                errors = new ErrorsList(ErrorsCount);
                using var reporter = new ServerPermissionsOperationReporterWrapper<NvrServerId>(
                    _reportersFactory.CreateServerPermissionsOperationReporter(serverId, errors),
                    _ => serverNotFound = true);
                
                var permissions = await _rolesRepository.TryGetServerPermissionsAsync(roleId, serverId,
                    reporter, HttpContext.RequestAborted);
                
                // Only errors other than the not-found case abort the listing.
                if (errors.HasErrors && !serverNotFound)
                {
                    return errors.BuildResult();
                }


                // Checked against the single snapshot taken before the loop.
                var connected = connectedServers.Any(desc => desc.Id == serverId);

                // Если прав нет, то это не ошибка, а так и выдаётся пустое описание без прав.

                var entry = new NvrServersListEntry(serverId, 
                    title, 
                    permissions ?? new NvrServerPermissions(NvrServerRole.RoleNotDefined, false),
                    connected);
                
                result.Add(entry);
            }

            return Ok(result);
        }

        /// <summary>
        /// Получить настройки доступа пользователей с этой ролью к NVR-серверу.
        /// </summary>
        /// <param name="roleId">Идентификатор роли.</param>
        /// <param name="serverId">Идентификатор NVR-сервера для получения списка ролей доступов</param>
        /// <returns>Прочитанные права доступа. Если права не были написаны, вернутся пустые права.</returns>
        [HttpGet("{roleId}/permissions/nvr")]
        public async Task<ActionResult<NvrServerPermissions>> GetNvrServerPermissions(
            RoleId roleId,
            [FromQuery, BindRequired] NvrServerId serverId)
        {
            // No connection check is needed, because the empty response does not depend on live
            // server data.
            var serverNotFound = false;
            var errors = new ErrorsList(ErrorsCount);

            using var reporter = new ServerPermissionsOperationReporterWrapper<NvrServerId>(
                _reportersFactory.CreateServerPermissionsOperationReporter(serverId, errors),
                _ => serverNotFound = true);

            var permissions = await _rolesRepository.TryGetServerPermissionsAsync(roleId, serverId,
                reporter, HttpContext.RequestAborted);

            if (permissions != null)
            {
                return Ok(permissions);
            }

            // The fallback is a role of RoleNotDefined with the boolean set to false, the same
            // value the NVR listing uses for servers without permissions.
            if (serverNotFound)
            {
                // Права для этого сервера ещё не заданы, возвращаются пустые права.

                var response = new NvrServerPermissions(NvrServerRole.RoleNotDefined, false);

                return Ok(response);
            }

            return errors.BuildResult();
        }

        /// <summary>
        /// Установить привилегии ролей доступов к NVR-серверу и всем подресурсам.
        /// </summary>
        /// <param name="roleId">Идентификатор роли.</param>
        /// <param name="serverId">Идентификатор NVR-сервера для установки привилегий к нему и всем подресурсам.</param>
        /// <param name="request">Новые права доступа.</param>
        [HttpPost("{roleId}/permissions/nvr")]
        public async Task<ActionResult> SetNvrServerPermissions(
            RoleId roleId,
            [FromQuery, BindRequired] NvrServerId serverId,
            [FromBody, BindRequired] UpdateNvrServerPermissionsRequest request)
        {
            var errors = new ErrorsList(ErrorsCount);
            using var reporter = _reportersFactory.CreateServerPermissionsOperationReporter(serverId, errors);
            // The stored permissions are replaced entirely by the request's permissions; the old
            // value passed in is ignored.
            var succeeded = await _rolesRepository.TryAddOrUpdateServerPermissionsAsync(roleId, serverId,
                _ => request.Permissions, reporter, HttpContext.RequestAborted);

            if (!succeeded)
            {
                return errors.BuildResult();
            }

            return NoContent();
        }
    }
}
