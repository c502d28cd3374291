using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Api.Shared;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Expressions;
using TelreRex.Enterprise.Expressions.TypeResolvers;
using TelreRex.Enterprise.SDK.API;
using TelreRex.Enterprise.SDK.API.EventsHandlingConfigApi;
using Swashbuckle.AspNetCore.Annotations;
using Microsoft.FeatureManagement.Mvc;
using System.Collections.Immutable;
using System.Linq.Expressions;
using System.Text.Json.Nodes;
using static TelreRex.Enterprise.Api.Infrastructure.ErrorsFactory;

using Group = TelreRex.Enterprise.SDK.API.EventsHandlingConfigApi.Group;
using RoleEntry = TelreRex.Enterprise.SDK.API.EventsHandlingConfigApi.RoleEntry;
using AddGroupRequest = TelreRex.Enterprise.SDK.API.EventsHandlingConfigApi.AddGroupRequest;
using AnalyticsEventTrigger = TelreRex.Enterprise.SDK.API.EventsHandlingConfigApi.AnalyticsEventTrigger;
using AnalyticsServerChannelId = TelreRex.Enterprise.SDK.API.EventsHandlingConfigApi.AnalyticsServerChannelId;
using DomainConfigGroup = TelreRex.Enterprise.Domain.EventsHandling.ConfigGroup;
using DomainRoleEntry = TelreRex.Enterprise.Domain.EventsHandling.RoleEntry;

namespace TelreRex.Enterprise.Api.EventsHandling;

/// <summary>
/// Controller that provides a service for managing event handling configurations.
/// </summary>
[ApiController]
[Authorize(AuthenticationSchemes = "Bearer", Policy = "AdminRoleRequirements")]
[Route("api/eventsHandling/config/[controller]")]
[SwaggerTag("EventsHandlingConfig")]
[FeatureGate("EventsHandling")]
public sealed class GroupsController : ControllerBase
{
    /// <summary>
    /// Initializes a new instance of the <see cref="GroupsController"/> class.
    /// </summary>
    /// <param name="configStorage">The storage for event handling configurations.</param>
    /// <param name="rolesRepository">The repository for user roles.</param>
    /// <param name="titlesCache">The cache for titles.</param>
    /// <param name="reportersFactory">The factory for WebAPI reporters.</param>
    public GroupsController(
        IEventsHandlingConfigStorage configStorage,
        IRolesRepository rolesRepository, ITitlesCache<AnalyticsServerId> titlesCache,
        ITypedWebApiReportersFactory<GroupsController> reportersFactory)
    {
        _configStorage = configStorage;
        _rolesRepository = rolesRepository;
        _titlesCache = titlesCache;
        _reportersFactory = reportersFactory;
    }

    private readonly IEventsHandlingConfigStorage _configStorage;
    private readonly IRolesRepository _rolesRepository;

    private readonly IWebApiReportersFactory _reportersFactory;
    private readonly ITitlesCache<AnalyticsServerId> _titlesCache;

    /// <summary>
    /// Gets the names of all configuration groups.
    /// </summary>
    /// <param name="cancellationToken">A cancellation token to cancel the operation.</param>
    /// <returns>An HTTP response containing a list of configuration group names.</returns>
    [HttpGet]
    public async Task<ActionResult<IReadOnlyList<ConfigGroupIdentity>>> GetGroupsAsync(CancellationToken cancellationToken)
    {
        // Each action gets its own error list, which the reporter fills in if the storage call
        // fails.
        ErrorsList errors = new (16);
        using IRepositoryReporter reporter = _reportersFactory.CreateRepositoryReporter(errors);
        IReadOnlyList<ConfigGroupIdentity>? names = await _configStorage.TryGetGroupsNamesAsync(reporter, cancellationToken);
        return names == null
            ? errors.BuildResult()
            : Ok(names);
    }

    /// <summary>
    /// Gets the configuration group with the specified ID.
    /// </summary>
    /// <param name="groupId">The ID of the configuration group.</param>
    /// <param name="cancellationToken">A cancellation token to cancel the operation.</param>
    /// <returns>An HTTP response containing the configuration group.</returns>
    [HttpGet("{groupId}")]
    public async Task<ActionResult<Group>> GetGroupAsync([FromRoute] ConfigGroupId groupId, CancellationToken cancellationToken)
    {
        ErrorsList errors = new (16);
        using IConfigGroupOperationReporter reporter = _reportersFactory.CreateConfigGroupOperationReporter(groupId, errors);
        DomainConfigGroup? group = await _configStorage.TryGetGroupAsync(groupId, reporter, cancellationToken);
        // Every Try* call returns null or false on failure after the reporter has written into
        // errors, which BuildResult then turns into the response.
        if (group == null)
            return errors.BuildResult();

        // Role names come from a separate repository, because the group stores only role IDs.
        IDictionary<RoleId, string> rolesNames = await CollectRolesNames(
            group.Roles.Select(r => r.RoleId).ToList(), cancellationToken);
        return Ok(Convert(group, rolesNames));
    }

    /// <summary>
    /// Adds a new configuration group.
    /// </summary>
    /// <param name="request">The request to add a new configuration group.</param>
    /// <param name="cancellationToken">A cancellation token to cancel the operation.</param>
    /// <returns>An HTTP response containing the newly added configuration group.</returns>
    [HttpPost]
    public async Task<ActionResult<Group>> AddGroupAsync([FromBody] [BindRequired] AddGroupRequest request,
        CancellationToken cancellationToken)
    {
        ErrorsList errors = new (16);
        using IAddConfigGroupReporter reporter = _reportersFactory.CreateAddConfigGroupOperationReporter(errors);
        // Roles or triggers that are left out become empty lists, so a group can be created with a
        // name alone; Priority is not copied, so the domain entry keeps its default.
        Domain.EventsHandling.AddGroupRequest repositoryRequest = new (request.Name,
            request.Roles?.Select(r => new DomainRoleEntry(r.RoleId, default, r.EscalateTimes)).ToList() ?? [],
            request.Triggers ?? []);
        Domain.EventsHandling.ConfigGroup? group = await _configStorage.TryAddGroupAsync(
            repositoryRequest, reporter, cancellationToken);
        if (group == null)
            return errors.BuildResult();

        IDictionary<RoleId, string> rolesNames = await CollectRolesNames(
            group.Roles.Select(r => r.RoleId).ToList(), cancellationToken);

        return Ok(Convert(group, rolesNames));
    }

    /// <summary>
    /// Update a configuration group's name.
    /// </summary>
    /// <param name="groupId">The ID of the configuration group.</param>
    /// <param name="request">The request containing name of a configuration group.</param>
    /// <param name="cancellationToken">A cancellation token to cancel the operation.</param>
    /// <returns>An HTTP response containing the updated group name.</returns>
    [HttpPatch("{groupId}")]
    public async Task<ActionResult<ConfigGroupIdentity>> UpdateGroupAsync([FromRoute] ConfigGroupId groupId,
        [FromBody] [BindRequired] UpdateGroupRequest request, CancellationToken cancellationToken)
    {
        // A request with no name has nothing to change, so it answers NotModified without touching
        // storage.
        if (request.Name == null)
            return NotModified(_reportersFactory.Localization);

        ErrorsList errors = new (16);
        using IConfigGroupOperationReporter reporter = _reportersFactory.CreateConfigGroupOperationReporter(groupId, errors);
        ConfigGroupIdentity? group = await _configStorage.TryUpdateGroupAsync(groupId, request.Name, reporter, cancellationToken);
        return group == null
            ? errors.BuildResult()
            : Ok(group);
    }

    /// <summary>
    /// Removes the configuration group with the specified ID.
    /// </summary>
    /// <param name="groupId">The ID of the configuration group.</param>
    /// <param name="cancellationToken">A cancellation token to cancel the operation.</param>
    /// <returns>An HTTP response indicating the success or failure of the removal.</returns>
    [HttpDelete("{groupId}")]
    public async Task<ActionResult> RemoveGroupAsync([FromRoute] ConfigGroupId groupId, CancellationToken cancellationToken)
    {
        ErrorsList errors = new (16);
        using IConfigGroupOperationReporter reporter = _reportersFactory.CreateConfigGroupOperationReporter(groupId, errors);
        bool result = await _configStorage.TryRemoveGroupAsync(groupId, reporter, cancellationToken);
        return result
            ? NoContent()
            : errors.BuildResult();
    }

    /// <summary>
    ///  Gets roles associated with the specified configuration group.
    /// </summary>
    /// <param name="groupId">The ID of the configuration group.</param>
    /// <param name="cancellationToken">A cancellation token to cancel the operation.</param>
    /// <returns>An HTTP response containing list of roles.</returns>
    [HttpGet("{groupId}/Roles")]
    public async Task<ActionResult<IReadOnlyList<RoleEntry>>> GetGroupRolesAsync([FromRoute] ConfigGroupId groupId,
        CancellationToken cancellationToken)
    {
        ErrorsList errors = new (16);
        using IConfigGroupOperationReporter reporter = _reportersFactory.CreateConfigGroupOperationReporter(groupId, errors);
        IReadOnlyList<DomainRoleEntry>? roles = await _configStorage.TryGetGroupRolesAsync(groupId, reporter, cancellationToken);
        if (roles == null)
            return errors.BuildResult();

        IDictionary<RoleId, string> rolesNames = await CollectRolesNames(
            roles.Select(r => r.RoleId).ToList(), cancellationToken);

        return Ok(roles.Select(r => Convert(r, rolesNames)).ToList());
    }

    /// <summary>
    /// Adds a role to a configuration group.
    /// </summary>
    /// <param name="groupId">The ID of the configuration group.</param>
    /// <param name="request">The request to add a role entry to a configuration group.</param>
    /// <param name="cancellationToken">A cancellation token to cancel the operation.</param>
    /// <returns>An HTTP response containing the newly added configuration role entry.</returns>
    [HttpPost("{groupId}/Roles")]
    public async Task<ActionResult<RoleEntry>> AddRoleToGroupAsync([FromRoute] ConfigGroupId groupId,
        [FromBody] [BindRequired] AddRoleRequest request, CancellationToken cancellationToken)
    {
        ErrorsList errors = new (16);
        using IAddRoleEntryReporter reporter = _reportersFactory.CreateAddRoleEntryReporter(groupId, request.RoleId, errors);
        DomainRoleEntry? role = await _configStorage.TryAddRoleToGroupAsync(
            Convert(groupId, request), reporter, cancellationToken);
        if (role == null)
            return errors.BuildResult();

        IDictionary<RoleId, string> rolesNames = await CollectRolesNames([role.RoleId], cancellationToken);
        return Ok(Convert(role, rolesNames));
    }

    /// <summary>
    /// Updates a role in a configuration group.
    /// </summary>
    /// <param name="groupId">The ID of the configuration group.</param>
    /// <param name="roleId">The ID of the role.</param>
    /// <param name="request">The request to update a role entry in a configuration group.</param>
    /// <param name="cancellationToken">A cancellation token to cancel the operation.</param>
    /// <returns>An HTTP response containing the updated configuration role entry.</returns>
    [HttpPatch("{groupId}/Roles/{roleId}")]
    public async Task<ActionResult<RoleEntry>> UpdateRoleInGroupAsync([FromRoute] ConfigGroupId groupId,
        [FromRoute] RoleId roleId, [FromBody] [BindRequired] UpdateRoleRequest request,
        CancellationToken cancellationToken)
    {
        ErrorsList errors = new (16);
        using IRoleEntryOperationReporter reporter = _reportersFactory.CreateRoleEntryOperationReporter(groupId, roleId, errors);
        DomainRoleEntry? role = await _configStorage.TryUpdateRoleInGroupAsync(
            Convert(groupId, roleId, request), reporter, cancellationToken);
        if (role == null)
            return errors.BuildResult();

        IDictionary<RoleId, string> rolesNames = await CollectRolesNames([role.RoleId], cancellationToken);
        return Ok(Convert(role, rolesNames));
    }

    /// <summary>
    /// Removes a role from a configuration group.
    /// </summary>
    /// <param name="groupId">The ID of the configuration group.</param>
    /// <param name="roleId">The ID of the role.</param>
    /// <param name="cancellationToken">A cancellation token to cancel the operation.</param>
    /// <returns>An HTTP response indicating the success or failure of the removal.</returns>
    [HttpDelete("{groupId}/Roles/{roleId}")]
    public async Task<ActionResult> RemoveRoleFromGroupAsync([FromRoute] ConfigGroupId groupId,
        [FromRoute] RoleId roleId, CancellationToken cancellationToken)
    {
        ErrorsList errors = new (16);
        using IRoleEntryOperationReporter reporter = _reportersFactory.CreateRoleEntryOperationReporter(groupId, roleId, errors);
        bool result = await _configStorage.TryRemoveRoleFromGroupAsync(groupId, roleId, reporter, cancellationToken);
        return result
            ? NoContent()
            : errors.BuildResult();
    }

    /// <summary>
    /// Gets event triggers associated with the specified configuration group.
    /// </summary>
    /// <param name="groupId">The ID of the configuration group.</param>
    /// <param name="cancellationToken">A cancellation token to cancel the operation.</param>
    /// <returns>An HTTP response containing list of event triggers.</returns>
    [HttpGet("{groupId}/Triggers")]
    public async Task<ActionResult<IReadOnlyList<EventTrigger>>> GetGroupTriggersAsync([FromRoute] ConfigGroupId groupId,
        CancellationToken cancellationToken)
    {
        ErrorsList errors = new (16);
        using IConfigGroupOperationReporter reporter = _reportersFactory.CreateConfigGroupOperationReporter(groupId, errors);
        IReadOnlyList<Domain.EventsHandling.Trigger>? triggers = await _configStorage.TryGetGroupTriggersAsync(
            groupId, reporter, cancellationToken);
        return triggers == null
            ? errors.BuildResult()
            : Ok(triggers.Select(t => Convert(t, _titlesCache, _reportersFactory.Localization)).ToList());
    }

    /// <summary>
    /// Gets event trigger associated with the specified configuration group.
    /// </summary>
    /// <param name="groupId">The ID of the configuration group.</param>
    /// <param name="triggerId">The ID of the trigger.</param>
    /// <param name="cancellationToken">A cancellation token to cancel the operation.</param>
    /// <returns>An HTTP response containing the event trigger.</returns>
    [HttpGet("{groupId}/Triggers/{triggerId}")]
    public async Task<ActionResult<EventTrigger>> GetGroupTriggerAsync([FromRoute] ConfigGroupId groupId,
        [FromRoute] TriggerId triggerId, CancellationToken cancellationToken)
    {
        ErrorsList errors = new (16);
        using ITriggerOperationReporter reporter = _reportersFactory.CreateTriggerOperationReporter(groupId, triggerId, errors);
        // The lookup goes by trigger ID alone; groupId only labels errors through the reporter.
        Domain.EventsHandling.Trigger? group = await _configStorage.TryGetGroupTriggerAsync(triggerId, reporter, cancellationToken);
        return group == null
            ? errors.BuildResult()
            : Ok(Convert(group, _titlesCache, _reportersFactory.Localization));
    }

    /// <summary>
    /// Adds a trigger to a configuration group.
    /// </summary>
    /// <param name="groupId">The ID of the configuration group.</param>
    /// <param name="request">The request to add a trigger to a configuration group.</param>
    /// <param name="cancellationToken">A cancellation token to cancel the operation.</param>
    /// <returns>An HTTP response containing the newly added event trigger.</returns>
    [HttpPost("{groupId}/Triggers")]
    public async Task<ActionResult<EventTrigger>> AddTriggerToGroupAsync([FromRoute] ConfigGroupId groupId,
        [FromBody] [BindRequired] AddEventTriggerRequest request, CancellationToken cancellationToken)
    {
        switch (request)
        {
            case AddAnalyticsServerEventTriggerRequest analyticsRequest:
            {
                ErrorsList errors = new (16);
                using IAddTriggerReporter reporter = _reportersFactory.CreateAddTriggerReporter(groupId, errors);
                // The resolver depends on the event kind, so the expression's field types are
                // checked against that kind's event arguments.
                ITypeResolver typeResolver = EventArgsTypeResolversFactory.TryCreateFor(analyticsRequest.EventKind);

                AddAnalyticsEventTriggerRequest domainRequest;

                // Channel and expression conversion can throw. Expression errors map to a
                // parse-error response; anything else goes through the reporter, so a bad request
                // never reaches storage.
                try
                {
                    domainRequest = Convert(analyticsRequest, typeResolver);
                }
                catch (ExpressionsException ex)
                {
                    return ParseExpressionError(ex.Message, _reportersFactory.Localization);
                }
                catch (Exception ex)
                {
                    reporter.UnknownError(ex);
                    return errors.BuildResult();
                }

                Domain.EventsHandling.AnalyticsEventTrigger? addedTrigger = await _configStorage.TryAddTriggerToGroupAsync(
                    groupId, domainRequest, reporter, cancellationToken);

                return addedTrigger == null
                    ? errors.BuildResult()
                    : Ok(Convert(addedTrigger, _titlesCache, _reportersFactory.Localization));
            }
            // Only analytics server triggers are supported; any other request subtype is rejected
            // by its runtime type name.
            default:
                return BadRequestResult(
                    string.Format(_reportersFactory.Localization.UnsupportedTypeTemplate, request.GetType().Name));
        }
    }

    /// <summary>
    /// Updates an event trigger.
    /// </summary>
    /// <param name="groupId">The ID of the configuration group.</param>
    /// <param name="triggerId">The ID of the event trigger.</param>
    /// <param name="request">The request to update an event trigger.</param>
    /// <param name="cancellationToken">A cancellation token to cancel the operation.</param>
    /// <returns>An HTTP response containing the updated event trigger.</returns>
    [HttpPatch("{groupId}/Triggers/{triggerId}")]
    public async Task<ActionResult<EventTrigger>> UpdateTriggerAsync([FromRoute] ConfigGroupId groupId,
        [FromRoute] TriggerId triggerId, [FromBody] [BindRequired] UpdateEventTriggerRequest request,
        CancellationToken cancellationToken)
    {
        switch (request)
        {
            case UpdateAnalyticsServerEventTriggerRequest analyticsRequest:
            {
                ErrorsList errors = new (16);
                using ITriggerOperationReporter reporter = _reportersFactory.CreateTriggerOperationReporter(groupId, triggerId, errors);

                // ReSharper disable once AccessToModifiedClosure
                Lazy<ITypeResolver> typeResolver = new (() =>
                {
                    AnalyticsEventKind? kind = analyticsRequest.EventKind;

                    // When the request leaves the event kind unchanged, the kind of the stored
                    // trigger decides how the expression's types resolve.
                    if (kind == null)
                    {
                        using ITriggerOperationReporter r = _reportersFactory.CreateTriggerOperationReporter(groupId, triggerId, errors);
                        Task<Domain.EventsHandling.Trigger?> task = _configStorage.TryGetGroupTriggerAsync(triggerId, r, cancellationToken);
                        // Lazy's factory is synchronous, so the lookup blocks here; it runs only
                        // inside Convert below, so its failures reach the catch blocks there.
                        task.Wait(cancellationToken);
                        // A missing trigger or one that is not an analytics trigger gives a null
                        // resolver; errors from this lookup land in the same list as the outer
                        // reporter's.
                        if (task.Result is not Domain.EventsHandling.AnalyticsEventTrigger trigger)
                            return null;
                        kind = trigger.EventKind;
                    }

                    return EventArgsTypeResolversFactory.TryCreateFor(kind);
                });

                UpdateAnalyticsEventTriggerRequest domainRequest;

                try
                {
                    domainRequest = Convert(analyticsRequest, typeResolver);
                }
                catch (ExpressionsException ex)
                {
                    return ParseExpressionError(ex.Message, _reportersFactory.Localization);
                }
                catch (Exception ex)
                {
                    reporter.UnknownError(ex);
                    return errors.BuildResult();
                }

                Domain.EventsHandling.AnalyticsEventTrigger? addedTrigger = await _configStorage.TryUpdateTriggerAsync(
                    triggerId, domainRequest, reporter, cancellationToken);

                return addedTrigger == null
                    ? errors.BuildResult()
                    : Ok(Convert(addedTrigger, _titlesCache, _reportersFactory.Localization));
            }
            // Only analytics server trigger updates are supported; any other subtype is rejected
            // by its runtime type name.
            default:
                return BadRequestResult(
                    string.Format(_reportersFactory.Localization.UnsupportedTypeTemplate, request.GetType().Name));
        }
    }

    /// <summary>
    /// Removes a trigger from a configuration group.
    /// </summary>
    /// <param name="groupId">The ID of the configuration group.</param>
    /// <param name="triggerId">The ID of the trigger.</param>
    /// <param name="cancellationToken">A cancellation token to cancel the operation.</param>
    /// <returns>An HTTP response indicating the success or failure of the removal.</returns>
    [HttpDelete("{groupId}/Triggers/{triggerId}")]
    public async Task<ActionResult> RemoveTriggerFromGroupAsync([FromRoute] ConfigGroupId groupId,
        [FromRoute] TriggerId triggerId, CancellationToken cancellationToken)
    {
        ErrorsList errors = new (16);
        using ITriggerOperationReporter reporter = _reportersFactory.CreateTriggerOperationReporter(groupId, triggerId, errors);
        bool result = await _configStorage.TryRemoveAnalyticsTriggerFromGroupAsync(
            groupId, triggerId, reporter, cancellationToken);
        return result
            ? NoContent()
            : errors.BuildResult();
    }

    /// <summary>
    /// Names are only decoration, so a failed lookup gives an empty map and the caller still
    /// succeeds. Failures are logged at Error level, but this local error list is dropped and never
    /// reaches the response.
    /// </summary>
    private async Task<IDictionary<RoleId, string>> CollectRolesNames(IReadOnlyList<RoleId> ids,
        CancellationToken cancellationToken)
    {
        ErrorsList errors = new (16);
        using IRolesOperationReporter reporter = _reportersFactory.CreateRolesOperationReporter(errors,
            Microsoft.Extensions.Logging.LogLevel.Error);
        IDictionary<RoleId, string>? rolesNames = await _rolesRepository.TryGetRolesNamesAsync(ids, reporter, cancellationToken);
        return rolesNames ?? ImmutableDictionary<RoleId, string>.Empty;
    }

    private Group Convert(DomainConfigGroup configGroup, IDictionary<RoleId, string> rolesNames) => new (
            configGroup.Id,
            configGroup.Name,
            configGroup.Roles.Select(r => Convert(r, rolesNames)).ToList(),
            configGroup.Triggers.Select(t => Convert(t, _titlesCache, _reportersFactory.Localization)).ToList());

    private RoleEntry Convert(DomainRoleEntry role, IDictionary<RoleId, string> rolesNames)
    {
        // A role missing from the name map, because it was deleted or the lookup failed, is shown
        // with a localized placeholder in brackets, not an error.
        string roleName = rolesNames.TryGetValue(role.RoleId, out string? value)
            ? value
            : $"[{_reportersFactory.Localization.RoleIsDeleted}]";
        return new RoleEntry(role.RoleId, roleName, role.Priority, role.EscalateTimes);
    }

    private static EventTrigger Convert(Domain.EventsHandling.Trigger trigger, ITitlesCache<AnalyticsServerId> titlesCache,
        ILocalization localization)
    {
        // Channel conversion runs before the type switch, so an unsupported channel throws even
        // for an invalid trigger.
        TriggerIdentity id = new (trigger.Id, trigger.Name);
        IReadOnlyList<ChannelIdentity> channels = Convert(trigger.Channels, titlesCache);

        // Triggers stored as invalid, and any trigger type not handled here, are still returned as
        // InvalidEventTrigger, so one bad trigger never fails the whole list.
        switch (trigger)
        {
            case Domain.EventsHandling.InvalidTrigger invalidTrigger:
                return new InvalidEventTrigger(invalidTrigger.Error, id, channels, trigger.Severity,
                    trigger.SilenceTime, trigger.ToDoList);
            case Domain.EventsHandling.AnalyticsEventTrigger analyticsTrigger:
                return new AnalyticsEventTrigger(id, channels, analyticsTrigger.EventKind,
                    Convert(analyticsTrigger.Expression), trigger.Severity, trigger.SilenceTime,
                    trigger.ToDoList);
            default:
                return new InvalidEventTrigger(
                    string.Format(localization.UnsupportedTypeTemplate, trigger.GetType().Name),
                    id, channels, trigger.Severity, trigger.SilenceTime, trigger.ToDoList);
        }
    }

    /// <summary>
    /// Only analytics server channels can be converted; any other channel type throws, and that
    /// exception ends the whole request.
    /// </summary>
    private static IReadOnlyList<ChannelIdentity> Convert(IReadOnlyList<IChannelId> channels,
        ITitlesCache<AnalyticsServerId> titlesCache) =>
        channels.Select(c =>
        {
            switch (c)
            {
                case ChannelId<AnalyticsServerId> analyticsC:
                    return new AnalyticsServerChannelIdentity(analyticsC.ServerId, analyticsC.Index,
                        titlesCache.GetServerTitle(analyticsC.ServerId),
                        titlesCache.GetChannelTitle(analyticsC));
                default:
                    throw new ArgumentOutOfRangeException(nameof(c));
            }
        }).ToList();

    private static AddAnalyticsEventTriggerRequest Convert(AddAnalyticsServerEventTriggerRequest request,
        ITypeResolver typeResolver) => new (
            request.Name,
            Convert(request.Channels),
            request.EventKind,
            Convert(request.Expression, typeResolver),
            request.Severity,
            request.SilenceTime,
            request.ToDoListId);

    private static UpdateAnalyticsEventTriggerRequest Convert(UpdateAnalyticsServerEventTriggerRequest request,
        Lazy<ITypeResolver> typeResolver) => new (
            request.Name,
            request.Channels != null ? Convert(request.Channels) : null,
            request.EventKind,
            ConvertToOptional(request.Expression, typeResolver),
            request.Severity,
            request.SilenceTime,
            Domain.Optional<ToDoListId>.Create(request.ToDoListId, UndefinedConstants.ToDoList));

    /// <summary>
    /// A trigger with no expression is serialized as a null filter.
    /// </summary>
    private static JsonNode? Convert(Expression? expression) =>
        expression == null ? null : ExpressionsSerializer.ToJson(expression);

    /// <summary>
    /// A node whose text is empty counts as no expression, so the trigger is added without a
    /// filter.
    /// </summary>
    private static Expression? Convert(JsonNode? jsonNode, ITypeResolver typeResolver) =>
        jsonNode == null || string.IsNullOrEmpty(jsonNode.ToString()) ? null : ExpressionsSerializer.FromJson(jsonNode.AsObject(), typeResolver);

    /// <summary>
    /// Null, or a node whose text is empty, turns into an explicit null expression, which clears
    /// it. Any other node is compared with UndefinedConstants.JsonNode, and only a node that
    /// differs is parsed, with the lazy resolver.
    /// </summary>
    private static Domain.Optional<Expression?> ConvertToOptional(JsonNode? jsonNode, Lazy<ITypeResolver> typeResolver) =>
        string.IsNullOrEmpty(jsonNode?.ToString())
            ? Domain.Optional<Expression?>.CreateNull()
            : Domain.Optional<Expression?>.Create(jsonNode,
                UndefinedConstants.JsonNode, n => ExpressionsSerializer.FromJson(n.AsObject(), typeResolver.Value));

    /// <summary>
    /// Only analytics server channel IDs are accepted. Any other type throws
    /// ArgumentOutOfRangeException, which the add and update actions report as an unknown error.
    /// </summary>
    private static IReadOnlyList<IChannelId> Convert(IReadOnlyList<ChannelId> channels) =>
        channels.Select(c =>
        {
            switch (c)
            {
                case AnalyticsServerChannelId analyticsC:
                    return new Domain.Shared.AnalyticsServerChannelId(analyticsC.ServerId, analyticsC.Index);
                default:
                    throw new ArgumentOutOfRangeException(nameof(c));
            }
        }).ToList<IChannelId>();

    /// <summary>
    /// EscalateTimes is used without a null check, so the add request must carry all four
    /// escalation levels.
    /// </summary>
    private static AddRoleEntryRequest Convert(ConfigGroupId groupId, AddRoleRequest request) => new (
        groupId,
        request.RoleId,
        new TelreRex.Enterprise.Domain.Shared.EventsHandling.EscalateTimes(request.EscalateTimes.Low,
            request.EscalateTimes.Medium, request.EscalateTimes.High, request.EscalateTimes.Critical));

    private static UpdateRoleEntryRequest Convert(ConfigGroupId groupId, RoleId roleId, UpdateRoleRequest request)
    {
        Domain.EventsHandling.UpdateEscalateTimesRequest? updateEscalateTimes = null;
        // Leaving out escalation times keeps the stored ones; a null Priority passes through in
        // the same way.
        if (request.EscalateTimes != null)
            updateEscalateTimes = new Domain.EventsHandling.UpdateEscalateTimesRequest(request.EscalateTimes.Low,
                request.EscalateTimes.Medium, request.EscalateTimes.High, request.EscalateTimes.Critical);

        return new UpdateRoleEntryRequest(groupId, roleId, request.Priority, updateEscalateTimes);
    }
}
