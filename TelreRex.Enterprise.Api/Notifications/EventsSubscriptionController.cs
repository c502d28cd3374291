/*
 * Exposes two authenticated GET endpoints that keep the HTTP response open as a server-sent event
 * stream of notifications: one for ordinary users and one for administrators. Each endpoint first
 * resolves the caller from the claims principal. If that fails, it writes an error result straight
 * to the response and returns. Otherwise it hands StreamAsync a factory that builds the matching
 * subscription around a ServerSentEventSender. StreamAsync clamps the keep-alive interval, creates
 * the sender, runs it until it finishes or the request is aborted, and then disposes the
 * subscription.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.System;
using TelreRex.Enterprise.Domain.UsersConfig;
using DomainInfrastructure = TelreRex.Enterprise.Domain.Infrastructure;

namespace TelreRex.Enterprise.Api.Notifications;

[Authorize(AuthenticationSchemes = "Bearer")]
[ApiController]
[Route("api/[controller]")]
public sealed class EventsSubscriptionController : ControllerBase
{
    /// <summary>
    /// Bounds, in seconds, for the keep-alive interval the client requests; StreamAsync clamps
    /// every requested value into the range 10 to 300.
    /// </summary>
    private const int KeepAliveIntervalMin = 10;
    private const int KeepAliveIntervalMax = 300;

    /// <summary>
    /// Notifications queued for a client before the oldest are dropped, as in the other
    /// notification queues.
    /// </summary>
    private const int NotificationsQueueCapacity = 100;

    /// <summary>
    /// The watchers, permission services, repositories and caches are held only to be forwarded to
    /// the subscription factories; the controller itself calls none of them.
    /// </summary>
    private readonly IConnectedVideoServersWatcher _connectedVideoServers;
    private readonly IConnectedAnalyticsServersWatcher _connectedAnalyticsServers;
    private readonly IConnectedNvrServersWatcher _connectedNvrServers;
    private readonly IConnectedUsersWatcher _connectedUsers;
    private readonly IVideoServersPermissionsService _videoServersPermissionsService;
    private readonly IAnalyticsServersPermissionsService _analyticsServersPermissionsService;
    private readonly INvrServersPermissionsService _nvrServersPermissionsService;
    private readonly IUsersRepository _usersRepository;
    private readonly IRolesRepository _rolesRepository;
    private readonly IVideoServersConfigurationRepository _videoServersRepository;
    private readonly IAnalyticsServersConfigurationRepository _analyticsServersRepository;
    private readonly INvrServersConfigurationRepository _nvrServersRepository;
    private readonly DomainInfrastructure.IServerAddressesCache<VideoServerId> _videoServerAddressesCache;
    private readonly ILicenseInformer _licenseInformer;
    private readonly IWebApiReportersFactory _reportersFactory;

    public EventsSubscriptionController(IVideoServersConfigurationRepository videoServersRepository,
        IAnalyticsServersConfigurationRepository analyticsServersRepository,
        INvrServersConfigurationRepository nvrServersRepository,
        IVideoServersPermissionsService videoServersPermissionsService,
        IAnalyticsServersPermissionsService analyticsServersPermissionsService,
        INvrServersPermissionsService nvrServersPermissionsService,
        IConnectedVideoServersWatcher connectedVideoServers,
        IConnectedAnalyticsServersWatcher connectedAnalyticsServers,
        IConnectedNvrServersWatcher connectedNvrServers,
        IConnectedUsersWatcher connectedUsers,
        DomainInfrastructure.IServerAddressesCache<VideoServerId> videoServerAddressesCache,
        ILicenseInformer licenseInformer,
        IUsersRepository usersRepository,
        IRolesRepository rolesRepository,
        ITypedWebApiReportersFactory<EventsSubscriptionController> reportersFactory)
    {
        _connectedVideoServers = connectedVideoServers;
        _connectedAnalyticsServers = connectedAnalyticsServers;
        _connectedNvrServers = connectedNvrServers;
        _videoServersPermissionsService = videoServersPermissionsService;
        _analyticsServersPermissionsService = analyticsServersPermissionsService;
        _nvrServersPermissionsService = nvrServersPermissionsService;
        _usersRepository = usersRepository;
        _rolesRepository = rolesRepository;
        _videoServersRepository = videoServersRepository;
        _analyticsServersRepository = analyticsServersRepository;
        _nvrServersRepository = nvrServersRepository;
        _connectedUsers = connectedUsers;
        _videoServerAddressesCache = videoServerAddressesCache;
        _licenseInformer = licenseInformer;
        _reportersFactory = reportersFactory;
    }

    /// <summary>
    /// Streams notifications scoped to the caller's user id. A keepAliveInterval left at its
    /// default of 0 is raised by StreamAsync to the 10-second minimum.
    /// </summary>
    [Authorize(Policy = "DenyAnonymousAuthorizationRequirement")]
    [HttpGet("client")]
    public async Task StreamForClientAsync([FromQuery] int keepAliveInterval = 0)
    {
        // Errors from identity extraction collect here so they can be rendered as the error
        // response; the reporter that wraps the collector is disposed when the method returns.
        var errorsCollector = new ErrorsList(16);
        using var userOpReporter = _reportersFactory.CreateAuthorizedUserOperationReporter(
            User.Identity?.Name, errorsCollector, LogLevel.Error);
        // The action returns a plain Task rather than an IActionResult, so the 401 result is
        // executed by hand. The ActionContext built from HttpContext, with empty route data and
        // descriptor, is what ExecuteResultAsync needs to write it.
        if (!ClaimsIdentityHelper.TryExtractUserIdentity(User, out var user, userOpReporter))
        {
            await errorsCollector.BuildResult(401).ExecuteResultAsync(new ActionContext(HttpContext,
                new Microsoft.AspNetCore.Routing.RouteData(), new ActionDescriptor()));
            return;
        }

        // The factory receives the sender that StreamAsync creates, so the subscription can push
        // events into it. It also receives the request-aborted token, so creation can stop when
        // the client disconnects.
        await StreamAsync(user.UserName, keepAliveInterval, sseSender => NotificationsSubscriptionForClient.CreateAsync(
            user.Id, _videoServersRepository, _analyticsServersRepository, _nvrServersRepository,
             _videoServersPermissionsService, _analyticsServersPermissionsService, _nvrServersPermissionsService,
            _connectedVideoServers, _connectedAnalyticsServers, _connectedNvrServers, _connectedUsers,
            _usersRepository, _rolesRepository, sseSender, _reportersFactory, HttpContext.RequestAborted));
    }

    /// <summary>
    /// Administrator stream, guarded both by the policy attribute and by the explicit role
    /// comparison below.
    /// </summary>
    [Authorize(Policy = "AdminRoleRequirements")]
    [HttpGet("admin")]
    public Task StreamForAdminAsync([FromQuery] int keepAliveInterval = 0)
    {
        string? userName = User.Identity?.Name;
        var errorsCollector = new ErrorsList(16);
        using var userOpReporter = _reportersFactory.CreateAuthorizedUserOperationReporter(
            userName, errorsCollector, LogLevel.Error);
        // The method is not async, so each early branch returns the Task of the result it executes
        // instead of awaiting it.
        if (!ClaimsIdentityHelper.TryExtractAuthorizedUser(User, out AuthenticatedUser<EnterpriseRoles> authorizedUser, userOpReporter))
            return errorsCollector.BuildResult(0).ExecuteResultAsync(new ActionContext(HttpContext,
                new Microsoft.AspNetCore.Routing.RouteData(), new ActionDescriptor()));

        // A caller whose identity was extracted but whose role is not Administrator gets a
        // Forbidden result, localized through the reporters factory.
        if (authorizedUser.Role != EnterpriseRoles.Administrator)
            return ErrorsFactory.Forbidden(_reportersFactory.Localization).ExecuteResultAsync(new ActionContext(HttpContext,
                new Microsoft.AspNetCore.Routing.RouteData(), new ActionDescriptor()));

        // The admin subscription is created synchronously, so it is wrapped in Task.FromResult to
        // fit the factory signature. Unlike the client subscription it also gets the video server
        // address cache and the license informer, and it takes no user id.
        return StreamAsync(authorizedUser.Identity.UserName, keepAliveInterval, sseSender =>
            Task.FromResult(NotificationsSubscriptionForAdmin.Create(
            _videoServersRepository, _analyticsServersRepository, _nvrServersRepository,
            _videoServersPermissionsService, _analyticsServersPermissionsService, _nvrServersPermissionsService,
            _connectedVideoServers, _connectedAnalyticsServers, _connectedNvrServers, _connectedUsers,
            _videoServerAddressesCache, _licenseInformer,
            _usersRepository, _rolesRepository, sseSender, _reportersFactory, HttpContext.RequestAborted)));
    }

    /// <summary>
    /// Shared streaming loop for both endpoints. Its lifetime is bound to the request: it ends when
    /// the sender finishes or the client aborts.
    /// </summary>
    private async Task StreamAsync(UserName userName, int keepAliveInterval, Func<ServerSentEventSender, Task<NotificationsSubscription>> createSubscription)
    {
        // Clamp to [10, 300] seconds, for example 0 becomes 10, 45 stays 45 and 1000 becomes 300.
        keepAliveInterval = Math.Min(Math.Max(keepAliveInterval, KeepAliveIntervalMin), KeepAliveIntervalMax);
        // Queued notifications are capped at NotificationsQueueCapacity per client, and a
        // keep-alive is scheduled at the clamped period.
        var sseSender = new ServerSentEventSender(
            NotificationsQueueCapacity, TimeSpan.FromSeconds(keepAliveInterval));
        try
        {
            // If creation throws, RunAsync never starts and there is nothing to dispose; the
            // exception falls through to the outer catch clauses.
            var subscription = await createSubscription(sseSender);
            try
            {
                // The inner finally disposes the subscription whether RunAsync completes, is
                // cancelled or throws, so the subscription stops feeding this sender.
                await sseSender.RunAsync(HttpContext.Response, HttpContext.RequestAborted);
            }
            finally
            {
                if (subscription != null) await subscription.DisposeAsync();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            // Cancellation from a client disconnect is swallowed by the empty catch above. Any
            // other failure is logged as an unknown error under the user's name, with no error
            // collector attached.
            using var connectionOpReporter = _reportersFactory.CreateUserOperationReporter(
                userName.ToString(), null, LogLevel.Error);
            connectionOpReporter.UnknownError(error);
        }
    }
}
