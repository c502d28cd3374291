/*
 * Builds the app's dependency graph on the service collection, in the order the host later needs
 * it. Most services are registered as factories that run on first resolve and take the host's
 * ILoggerFactory. The authentication setup, the JWT factory and a few settings are built or read
 * at once, with a separate startup logger. Storages is a single object whose repositories are
 * registered one by one, and each servers watcher is one instance exposed under several
 * interfaces. Configuration flags decide whether events handling runs or is a stub and whether
 * channels reserving is registered at all.
 */
using System.Text.Json.Serialization;
using AdStorage;
using AdStorage.AdRepository;
using Asp.Versioning;
using Guardant;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Infrastructure;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.Extensions.Options;
using Microsoft.FeatureManagement;
using Serilog;
using Serilog.Extensions.Logging;
using Swashbuckle.AspNetCore.SwaggerGen;
using TelreRex.Enterprise.Api.EventsHandling;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Api.Notifications;
using TelreRex.Enterprise.Api.Providers;
using TelreRex.Enterprise.App.Infrastructure;
using TelreRex.Enterprise.App.Metrics;
using TelreRex.Enterprise.App.Services;
using TelreRex.Enterprise.Domain;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.System;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Localization;
using TelreRex.Enterprise.Services.ChannelsReserving;
using TelreRex.Enterprise.Services.EventsHandling;
using TelreRex.Enterprise.Services.Servers;
using TelreRex.Enterprise.Services.Users;
using TelreRex.Enterprise.Services.UsersActions;

namespace TelreRex.Enterprise.App
{
    public partial class AuthService
    {
        /// <summary>
        /// Creates and registers every part the controllers, hubs, watchers, metrics and handlers take.
        /// The storages are made on first use, with the host's loggers; the token key, the
        /// authentication schemes and the domain settings are made here, with a logger from the
        /// same Serilog settings.
        /// </summary>
        private static void ConfigureServices(HostBuilderContext context, IServiceCollection services)
        {
            var configuration = context.Configuration;
            // A Serilog logger is built straight from configuration, since the host's logging
            // cannot be resolved while services are still being registered; dispose: true makes
            // this factory own that logger.
            var startupLoggerFactory = new SerilogLoggerFactory(
                new LoggerConfiguration().ReadFrom.Configuration(configuration).CreateLogger(), dispose: true);
            var startupLogger = startupLoggerFactory.CreateLogger<AuthService>();

            // Both settings are Lazy, so each is read once, on first Value, and Lazy's default
            // mode lets only one thread run the read. The single domain configuration is shared by
            // the storages factory and the authentication setup.
            var domainConfiguration = new Lazy<DomainConfiguration>(() => GetDomainConfiguration(configuration, startupLogger));
            var ldapAttributesNames = new Lazy<LDAPAttributesNames>(() => GetLDAPAttributesNames(configuration, startupLoggerFactory));

            // Storages, with the archives' depths (days) of the user actions and the alarms history
            services.AddSingleton(sp =>
            {
                // Runs when Storages is first resolved, so the storages get the host's
                // ILoggerFactory rather than the startup one.
                var storages = CreateStorages(configuration, domainConfiguration, ldapAttributesNames,
                    sp.GetRequiredService<ILoggerFactory>());
                // Depths are in days and may be fractional: "UserActions": 30 gives
                // TimeSpan.FromDays(30), and 0.5 gives 12 hours. A missing key reads as 0, a zero
                // TimeSpan.
                var depths = configuration.GetSection("ArchiveDepthDays");
                storages.UserActionsRepository.UpdateSettings(TimeSpan.FromDays(depths.GetValue<double>("UserActions")));
                storages.EventsHandlingHistoryStorage.UpdateSettings(TimeSpan.FromDays(depths.GetValue<double>("EventsHandling")));
                return storages;
            });
            // Each repository is registered under its property's declared type and taken from the
            // one Storages instance, so every consumer resolving, say, IUsersRepository gets the
            // object Storages created.
            services.AddSingleton(sp => sp.GetRequiredService<Storages>().UsersRepository);
            services.AddSingleton(sp => sp.GetRequiredService<Storages>().RolesRepository);
            services.AddSingleton(sp => sp.GetRequiredService<Storages>().VideoServersRepository);
            services.AddSingleton(sp => sp.GetRequiredService<Storages>().AnalyticsServersRepository);
            services.AddSingleton(sp => sp.GetRequiredService<Storages>().NvrServersRepository);
            services.AddSingleton(sp => sp.GetRequiredService<Storages>().ChannelsReservingConfigStorage);
            services.AddSingleton(sp => sp.GetRequiredService<Storages>().ChannelsReservingStateStorage);
            services.AddSingleton(sp => sp.GetRequiredService<Storages>().ChannelsReservingHistoryStorage);
            services.AddSingleton(sp => sp.GetRequiredService<Storages>().UserActionsRepository);
            services.AddSingleton(sp => sp.GetRequiredService<Storages>().EventsHandlingConfigStorage);
            services.AddSingleton(sp => sp.GetRequiredService<Storages>().EventsHandlingHistoryStorage);
            services.AddSingleton(sp => sp.GetRequiredService<Storages>().FilesStorage);

            // The profiles repository sits over the files storage and the users and roles
            // repositories, all taken from Storages.
            services.AddSingleton<IUsersProfilesRepository>(sp => new UsersProfilesRepository(
                sp.GetRequiredService<IFilesStorage>(), sp.GetRequiredService<IUsersRepository>(),
                sp.GetRequiredService<IRolesRepository>()));

            // Users and authentication
            services.AddSingleton<IAuthenticationService>(sp =>
            {
                var usersRepository = sp.GetRequiredService<IUsersRepository>();
                // The admin's id, name and password are read when the service is first resolved,
                // with the users repository at hand, and are handed to the service's constructor.
                ReadAdminProperties(configuration, usersRepository, sp.GetRequiredService<ILoggerFactory>(),
                    out var adminId, out var adminName, out var adminPassword);
                return new AuthenticationService(usersRepository, adminId, adminName, adminPassword);
            });
            var externalAuthenticationUri = configuration["ExternalAuthenticationService"];
            // An empty or missing setting registers an undefined Optional. Otherwise the client is
            // built now, and a string that is not a valid absolute URI makes new Uri throw during
            // startup.
            services.AddSingleton(string.IsNullOrEmpty(externalAuthenticationUri)
                ? Optional<IExternalAuthenticationService>.CreateUndefined()
                : Optional<IExternalAuthenticationService>.Create(
                    new ExternalAuthenticationService(new Uri(externalAuthenticationUri))));

            // Built eagerly because AddAuthentication below needs its token validation parameters;
            // its key material comes from GuardantService.Instance.GetRandomBytes.
            var jwtFactory = JwtFactory.Create(GuardantService.Instance.GetRandomBytes,
                ServiceReportersFactory<JwtFactory>.Create(startupLoggerFactory));
            // The same instance is registered, so tokens it issues are checked with the parameters
            // it gave the authentication setup.
            services.AddSingleton<IJwtFactory>(jwtFactory);
            // The JWT scheme is the default. Further schemes are added from what
            // GetDomainConfigurationIfNotEmpty gives for the domain configuration, using the
            // startup logger.
            services.AddAuthentication(JwtFactory.AuthenticationSchemeName)
                .AddAvailableAuthenticationSchemes(
                    GetDomainConfigurationIfNotEmpty(configuration, domainConfiguration),
                    jwtFactory.CreateTokenValidationParameters(),
                    startupLoggerFactory);
            services.AddAuthorization(options =>
            {
                // Policy names come from nameof of the requirement types, while controllers refer
                // to them by string, as in [Authorize(Policy = "AdminRoleRequirements")]. Renaming
                // a requirement class therefore changes the policy name, and those attributes no
                // longer match.
                options.AddPolicy(nameof(AdminRoleRequirements),
                    policy => policy.AddRequirements(new AdminRoleRequirements()));
                options.AddPolicy(nameof(AdminOrExternalServiceRoleRequirements),
                    policy => policy.AddRequirements(new AdminOrExternalServiceRoleRequirements()));
                // DenyAnonymousAuthorizationRequirement is its own handler in ASP.NET Core, so
                // only the two role requirements get handlers registered below.
                options.AddPolicy(nameof(DenyAnonymousAuthorizationRequirement),
                    policy => policy.AddRequirements(new DenyAnonymousAuthorizationRequirement()));
            });
            services.AddSingleton<IAuthorizationHandler, AdminRoleHandler>();
            services.AddSingleton<IAuthorizationHandler, AdminOrExternalServiceRoleHandler>();

            // Servers watchers: the uplink listener for video servers, HTTP for analytics servers,
            // logins for NVR servers.
            Func<DateTime> getTime = () => DateTime.Now;
            // Read once here, so the listener endpoint does not follow configuration changes after
            // startup.
            var listenerEndpoint = ReadDominationListenerEndpoint(configuration.GetSection("DominationListener"));
            // The license informer is resolved only when the watcher first reads the Lazy's Value,
            // not when the watcher is built.
            services.AddSingleton(sp => new ConnectedVideoServersWatcher(
                listenerEndpoint,
                sp.GetRequiredService<IVideoServersConfigurationRepository>(),
                new Lazy<ILicenseInformer>(sp.GetRequiredService<ILicenseInformer>),
                getTime,
                ServiceReportersFactory<ConnectedVideoServersWatcher>.Create(sp.GetRequiredService<ILoggerFactory>())));
            // These registrations all return the one watcher singleton under different interfaces,
            // and whichever is resolved first creates it.
            services.AddSingleton<IConnectedVideoServersWatcher>(sp => sp.GetRequiredService<ConnectedVideoServersWatcher>());
            services.AddSingleton<ITitlesCache<VideoServerId>>(sp => sp.GetRequiredService<ConnectedVideoServersWatcher>());
            services.AddSingleton<IServerAddressesCache<VideoServerId>>(sp => sp.GetRequiredService<ConnectedVideoServersWatcher>());
            services.AddSingleton<IVideoServersComponentsDescriptionsCache>(sp => sp.GetRequiredService<ConnectedVideoServersWatcher>());
            services.AddSingleton(sp => sp.GetRequiredService<ConnectedVideoServersWatcher>().TimesService);
            // ILocalTimeService is the same object resolved as ITimesService<VideoServerId>, so
            // local time, including StorageUpkeep's timer, follows the video servers watcher's
            // TimesService.
            services.AddSingleton<ILocalTimeService>(sp => sp.GetRequiredService<ITimesService<VideoServerId>>());

            // The analytics servers watcher is exposed the same way: under its interface, as the
            // titles cache for analytics servers and through its own TimesService.
            services.AddSingleton(sp => new ConnectedAnalyticsServersWatcher(
                sp.GetRequiredService<IAnalyticsServersConfigurationRepository>(),
                getTime,
                ServiceReportersFactory<ConnectedAnalyticsServersWatcher>.Create(sp.GetRequiredService<ILoggerFactory>())));
            services.AddSingleton<IConnectedAnalyticsServersWatcher>(sp => sp.GetRequiredService<ConnectedAnalyticsServersWatcher>());
            services.AddSingleton<ITitlesCache<AnalyticsServerId>>(sp => sp.GetRequiredService<ConnectedAnalyticsServersWatcher>());
            services.AddSingleton(sp => sp.GetRequiredService<ConnectedAnalyticsServersWatcher>().TimesService);

            // The NVR watcher takes the JWT factory's required key length along with its
            // configuration repository and the clock.
            services.AddSingleton(sp => new ConnectedNvrServersWatcher(
                sp.GetRequiredService<INvrServersConfigurationRepository>(), getTime, JwtFactory.RequiredKeyLength));
            services.AddSingleton<IConnectedNvrServersWatcher>(sp => sp.GetRequiredService<ConnectedNvrServersWatcher>());
            services.AddSingleton(sp => sp.GetRequiredService<ConnectedNvrServersWatcher>().TimesService);

            // Permissions and connected users
            services.AddSingleton<IVideoServersPermissionsService>(sp => new VideoServersPermissionsService(
                sp.GetRequiredService<IRolesRepository>(),
                sp.GetRequiredService<ConnectedVideoServersWatcher>().TryGetLicenseApprovedChannelsCount));
            // Analytics and NVR permissions depend only on the roles repository, whereas the video
            // servers service also asks the watcher for licence-approved channel counts.
            services.AddSingleton<IAnalyticsServersPermissionsService>(sp =>
                new AnalyticsServersPermissionsService(sp.GetRequiredService<IRolesRepository>()));
            services.AddSingleton<INvrServersPermissionsService>(sp =>
                new NvrServersPermissionsService(sp.GetRequiredService<IRolesRepository>()));
            services.AddSingleton<IUserIdsMatches>(sp => new UserIdsMatches(sp.GetRequiredService<ConnectedVideoServersWatcher>()));
            // The three users maps come from the three watchers. The ShowServersLocalUsers flag is
            // read from configuration once, when the watcher is created, and a missing key reads
            // as false. Later changes to the flag do not reach the watcher.
            services.AddSingleton(sp => new ConnectedUsersWatcher(
                sp.GetRequiredService<ConnectedVideoServersWatcher>(),
                sp.GetRequiredService<ConnectedVideoServersWatcher>().UsersMap,
                sp.GetRequiredService<ConnectedAnalyticsServersWatcher>().UsersMap,
                sp.GetRequiredService<ConnectedNvrServersWatcher>().UsersMap,
                sp.GetRequiredService<IUserIdsMatches>(),
                configuration.GetValue<bool>($"FeatureManagement:{FeatureFlags.ShowServersLocalUsers}"),
                ServiceReportersFactory<ConnectedUsersWatcher>.Create(sp.GetRequiredService<ILoggerFactory>())));
            services.AddSingleton<IConnectedUsersWatcher>(sp => sp.GetRequiredService<ConnectedUsersWatcher>());
            services.AddSingleton(sp => new RolesPermissionsWatcherForVideoServers(
                sp.GetRequiredService<IRolesRepository>(),
                sp.GetRequiredService<IVideoServersPermissionsService>(),
                sp.GetRequiredService<ConnectedVideoServersWatcher>().UsersMap,
                sp.GetRequiredService<ConnectedVideoServersWatcher>(),
                ServiceReportersFactory<RolesPermissionsWatcherForVideoServers>.Create(sp.GetRequiredService<ILoggerFactory>())));

            // Licence, status and discovery
            services.AddFeatureManagement()
                .UseDisabledFeaturesHandler(new RedirectDisabledFeatureHandler());
            services.AddSingleton<ILicenseInformer, LicenseInfoBuilder>();
            services.AddSingleton<IAppInformation, AppInformation>();
            // SsdpDescription is bound as options from the configuration section of the same name.
            services.Configure<SsdpDescription>(configuration.GetSection(nameof(SsdpDescription)));
            services.AddSingleton<DiscoveryService>();
            // DiscoveryService is one instance, registered under its own type and under its
            // interface; the hosted service list below resolves it by its own type.
            services.AddSingleton<IDiscoveryService>(sp => sp.GetRequiredService<DiscoveryService>());

            // Events handling (the idle stub while the feature is off) and channels reserving, each on
            // its setting; the user actions journal always
            if (configuration.GetValue<bool>($"FeatureManagement:{FeatureFlags.EventsHandling}"))
            {
                // The history storage is passed twice: cast to IEventsHandlingHistoryWriter for
                // writing, and as itself. The cast throws at resolve time if the storage does not
                // implement that interface.
                services.AddSingleton(sp => new EventsHandlingService(
                    sp.GetRequiredService<IConnectedAnalyticsServersWatcher>(),
                    sp.GetRequiredService<ITitlesCache<AnalyticsServerId>>(),
                    sp.GetRequiredService<IEventsHandlingConfigStorage>(),
                    (IEventsHandlingHistoryWriter)sp.GetRequiredService<IEventsHandlingHistoryStorage>(),
                    sp.GetRequiredService<IEventsHandlingHistoryStorage>(),
                    sp.GetRequiredService<IRolesRepository>(),
                    getTime,
                    new HandlingEventsReportersFactory(sp.GetRequiredService<ILoggerFactory>())));
                services.AddSingleton<IEventsHandlingService>(sp => sp.GetRequiredService<EventsHandlingService>());
                // One instance serves both as IEventsHandlingService and as a hosted service, so
                // it starts with the host. With the flag off, consumers get the stub and no events
                // handling service is hosted.
                services.AddHostedService(sp => sp.GetRequiredService<EventsHandlingService>());
            }
            else
                services.AddSingleton<IEventsHandlingService, EventsHandlingServiceStub>();
            services.AddSingleton<IEventHandlingReportBuilder, EventHandlingReportBuilder>();
            // Hosted services stop in reverse order: the video servers watcher stops (and drops its servers)
            // after the channels reserving connector and the user actions journal have stopped following it
            services.AddHostedService(sp => sp.GetRequiredService<ConnectedVideoServersWatcher>());
            // With the flag off, none of these are registered and the connector is not hosted.
            if (configuration.GetValue<bool>($"FeatureManagement:{FeatureFlags.ChannelsReserving}"))
            {
                // The one ChannelsSwitchingRepository is shared by the service and the connector.
                services.AddSingleton(sp => new ChannelsSwitchingRepository(sp.GetRequiredService<IChannelsReservingStateStorage>(),
                    ServiceReportersFactory<ChannelsSwitchingRepository>.Create(sp.GetRequiredService<ILoggerFactory>())));
                services.AddSingleton<IChannelsReservingService>(sp => new ChannelsReservingService(
                    sp.GetRequiredService<ChannelsSwitchingRepository>(),
                    new ChannelsReservingHistoryWriter(sp.GetRequiredService<IChannelsReservingHistoryStorage>(),
                        ServiceReportersFactory<ChannelsReservingHistoryWriter>.Create(sp.GetRequiredService<ILoggerFactory>())),
                    sp.GetRequiredService<ITimesService<VideoServerId>>(),
                    ServiceReportersFactory<ChannelsReservingService>.Create(sp.GetRequiredService<ILoggerFactory>())));
                // Added after the video servers watcher's hosted registration, so it starts after
                // the watcher.
                services.AddHostedService(sp => new ChannelsReservingConnector(
                    sp.GetRequiredService<IChannelsReservingService>(),
                    sp.GetRequiredService<ChannelsSwitchingRepository>(),
                    sp.GetRequiredService<IConnectedVideoServersWatcher>(),
                    sp.GetRequiredService<IVideoServersConfigurationRepository>(),
                    sp.GetRequiredService<IChannelsReservingConfigStorage>(),
                    ServiceReportersFactory<ChannelsReservingConnector>.Create(sp.GetRequiredService<ILoggerFactory>())));
            }

            // Hosted whatever the flags are, and added after the watcher, so it starts after it.
            services.AddHostedService(sp => new UserActionsJournal(
                sp.GetRequiredService<ConnectedVideoServersWatcher>(),
                sp.GetRequiredService<IUserIdsMatches>(),
                sp.GetRequiredService<ConnectedUsersWatcher>(),
                sp.GetRequiredService<IUserActionsRepository>(),
                ServiceReportersFactory<UserActionsJournal>.Create(sp.GetRequiredService<ILoggerFactory>())));

            // Hubs and notifications
            services.AddSignalR();
            // Singletons, so every hub instance shares the same managers and reporters factories.
            services.AddSingleton<IHandlingEventsHubConnectionsManager>(sp =>
                new HandlingEventsHubConnectionsManager(sp.GetRequiredService<IUsersRepository>()));
            services.AddSingleton<INotificationsHubConnectionsManager, NotificationsHubConnectionsManager>();
            services.AddSingleton<IHandlingEventsHubReportersFactory>(sp =>
                new HandlingEventsHubReportersFactory(sp.GetRequiredService<ILoggerFactory>()));
            services.AddSingleton<INotificationsHubReportersFactory>(sp =>
                new NotificationsHubReportersFactory(sp.GetRequiredService<ILoggerFactory>()));
            // NotificationsSendersManager takes one common reporter, made when it is created. The
            // same instance is then exposed as its interface and hosted below.
            services.AddSingleton(sp => new NotificationsSendersManager(
                ServiceReportersFactory<NotificationsSendersManager>.Create(sp.GetRequiredService<ILoggerFactory>())
                    .CreateCommonReporter()));
            services.AddSingleton<INotificationsSendersManager>(sp => sp.GetRequiredService<NotificationsSendersManager>());

            // Metrics
            services.AddSingleton<MetricOnlineUserService>();
            services.AddSingleton<MetricOnlineVideoServersService>();
            services.AddSingleton<MetricOnlineAnalyticsServersService>();

            // Hosted services, started in this order
            services.AddHostedService(sp => sp.GetRequiredService<ConnectedAnalyticsServersWatcher>());
            services.AddHostedService(sp => sp.GetRequiredService<ConnectedNvrServersWatcher>());
            services.AddHostedService(sp => sp.GetRequiredService<ConnectedUsersWatcher>());
            services.AddHostedService(sp => sp.GetRequiredService<RolesPermissionsWatcherForVideoServers>());
            services.AddHostedService(sp => sp.GetRequiredService<NotificationsSendersManager>());
            services.AddHostedService(sp => sp.GetRequiredService<DiscoveryService>());
            // StorageUpkeep comes last, so it starts only after every hosted service before it has
            // started, and only then attaches its ServerRemoved handlers.
            services.AddHostedService(sp => new StorageUpkeep(
                sp.GetRequiredService<IUserActionsRepository>(),
                sp.GetRequiredService<IEventsHandlingHistoryStorage>(),
                sp.GetRequiredService<IEventsHandlingConfigStorage>(),
                sp.GetRequiredService<IVideoServersConfigurationRepository>(),
                sp.GetRequiredService<IAnalyticsServersConfigurationRepository>(),
                sp.GetRequiredService<ILocalTimeService>(),
                ServiceReportersFactory<StorageUpkeep>.Create(sp.GetRequiredService<ILoggerFactory>())));

            // Web API
            services.AddHttpContextAccessor();
            // Open generic and transient: each controller gets its own WebApiReportersFactory<T>,
            // where T is the controller type named in its constructor.
            services.AddTransient(typeof(ITypedWebApiReportersFactory<>), typeof(WebApiReportersFactory<>));
            // Controllers are discovered in the Api assembly that holds StatusController. Enums
            // are read and written as strings, and invalid model state is answered by
            // BadRequestCustomFormatter.Format.
            services.AddControllers()
                .AddApplicationPart(typeof(Api.General.StatusController).Assembly)
                .AddJsonOptions(options => options.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter()))
                .ConfigureApiBehaviorOptions(options =>
                    options.InvalidModelStateResponseFactory = BadRequestCustomFormatter.Format);
            services.AddApiVersioning(options =>
                {
                    options.DefaultApiVersion = new ApiVersion(1, 0);
                    // Requests that name no API version are served as version 1.0.
                    options.AssumeDefaultVersionWhenUnspecified = true;
                })
                .AddMvc()
                .AddApiExplorer(options => options.GroupNameFormat = "'v'VVV");
            // The setting is kept in the class's _useSwagger field, and here it decides whether
            // Swagger generation is registered.
            _useSwagger = configuration.GetValue<bool>("UseSwagger");
            if (_useSwagger)
            {
                services.AddSwaggerGen();
                // SwaggerConfigurator is registered as an IConfigureOptions<SwaggerGenOptions>, so
                // it sets up the generator's options when they are built.
                services.AddTransient<IConfigureOptions<SwaggerGenOptions>, SwaggerConfigurator>();
            }
            // Responses are compressed over HTTPS too, which is off by default in ASP.NET Core.
            services.AddResponseCompression(options => options.EnableForHttps = true);
            // The single-page admin app's static files are served from the AdminApp folder.
            services.AddSpaStaticFiles(options => options.RootPath = "AdminApp");
        }
    }
}
