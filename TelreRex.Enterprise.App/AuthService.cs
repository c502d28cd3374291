/*
 * Hosts the server as an ASP.NET Core web application, started either directly through
 * CreateAndRun or as a Topshelf service through Start and Stop. Both paths build the same host:
 * configuration from an optional custom JSON string or per-platform settings files, Serilog as the
 * sole logging provider, services from ConfigureServices and the request pipeline from Configure.
 * Metric services are resolved from the built container before the host runs. Storage creation
 * picks user, role and equipment repositories from the StorageScheme configuration keys, backed by
 * one database StorageService, an Active Directory repository or debug repositories, and the LDAP
 * helpers read and validate the directory settings those choices need.
 */
using System.Net;
using System.Text;
using System.Text.Json.Serialization;
using AdStorage;
using AdStorage.AdRepository;
using Asp.Versioning;
using Asp.Versioning.ApiExplorer;
using Guardant;
using Microsoft.AspNetCore.SpaServices.ReactDevelopmentServer;
using Serilog;
using Swashbuckle.AspNetCore.SwaggerUI;
using Topshelf;
using Topshelf.Runtime;
using TelreRex.Enterprise.Api.EventsHandling;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Api.Notifications;
using TelreRex.Enterprise.App.Metrics;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Localization;
using TelreRex.Enterprise.Localization.Reporters;
using TelreRex.Enterprise.Services.ChannelsReserving;
using TelreRex.Enterprise.Services.EventsHandling;
using TelreRex.Enterprise.Services.Servers;
using TelreRex.Enterprise.Services.Storages;
using TelreRex.Enterprise.Services.Users;
using TelreRex.Enterprise.Services.UsersActions;
using TelreRex.Enterprise.Storage;
using Prometheus;

namespace TelreRex.Enterprise.App
{
    public partial class AuthService : SingleInstanceApplication
    {
        /// <summary>
        /// Configuration section name read by both GetDomainConfigurationIfNotEmpty and
        /// GetDomainConfiguration, so the two always bind the same section.
        /// </summary>
        private const string ldapConnectionSectionName = "LdapConnection";

        /// <summary>
        /// Fixed identifier handed to the SingleInstanceApplication base constructor by the
        /// parameterless constructor.
        /// </summary>
        private static readonly Guid AppGuid = Guid.Parse("ee9d6cf2-e5bc-4868-9ba9-0ae2d114e75d");

        /// <summary>
        /// Cancelled by Stop and observed by the RunAsync loop launched in Start; this cancellation
        /// is how the service-mode host is shut down.
        /// </summary>
        private readonly CancellationTokenSource _serviceLifetime = new CancellationTokenSource();

        /// <summary>
        /// Static flag read by Configure to decide whether Swagger middleware is added to the
        /// pipeline.
        /// </summary>
        private static bool _useSwagger;

        public AuthService() : base(AppGuid)
        {
        }

        /// <summary>
        /// Accepts Topshelf host settings without using them and delegates to the parameterless
        /// constructor.
        /// </summary>
        public AuthService(HostSettings parameters) : this()
        {
        }

        public static void CreateAndRun()
        {
            // Console mode: the host is built, metrics are initialized, and Run blocks until the
            // host shuts down, after which the using block disposes it.
            using (var server = CreateHostBuilder().Build())
            {
                InitMetrics(server.Services);
                server.Run();
            }
        }

        /// <summary>
        /// Service mode: returns true right away so Topshelf sees a successful start, while the
        /// host runs on a thread-pool task until Stop cancels _serviceLifetime; the task then
        /// disposes the host.
        /// </summary>
        public bool Start(HostControl hostControl)
        {
            var server = CreateHostBuilder().Build();
            InitMetrics(server.Services);
            _ = Task.Run(
                async () =>
                {
                    await server.RunAsync(_serviceLifetime.Token).ConfigureAwait(false);
                    server.Dispose();
                }
            );
            return true;
        }

        public void Stop()
        {
            _serviceLifetime.Cancel();
        }

        /// <summary>
        /// Exposes the host builder to tests, which can pass a JSON string that replaces the
        /// on-disk platform settings files.
        /// </summary>
        public static IHostBuilder CreateWebHostBuilderForTests(string? customJsonConfig = null) =>
            CreateHostBuilder(customJsonConfig);

        private static IHostBuilder CreateHostBuilder(string? customJsonConfig = null)
        {
            var hostBuilder = Host.CreateDefaultBuilder();
            hostBuilder.ConfigureAppConfiguration((_, configuration) =>
            {
                // A custom JSON string is layered over the default sources and the early return
                // skips the folder and platform-specific files entirely.
                if (customJsonConfig != null)
                {
                    configuration.AddJsonStream(new MemoryStream((Encoding.UTF8.GetBytes(customJsonConfig))));
                    return;
                }
                
#pragma warning disable CA1416 // Validate platform compatibility
                var isWindows = System.Runtime.InteropServices.RuntimeInformation
                    .IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows);
#pragma warning restore CA1416 // Validate platform compatibility
                // On Windows the folder is under the common application data directory, for
                // example C:\ProgramData\Torlarex\Domination Management Server; elsewhere a fixed
                // absolute path is used.
                var configFolder =
                    isWindows
                        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                            "Torlarex", "Domination Management Server")
                        : "/var/cache/torlarex/DominationManagementServer";
                // Only when the folder exists do relative JSON paths added afterwards resolve
                // inside it; otherwise they resolve through the builder's existing file provider.
                if (Directory.Exists(configFolder))
                {
                    configuration.SetFileProvider(
                        new Microsoft.Extensions.FileProviders.CompositeFileProvider(
                            new Microsoft.Extensions.FileProviders.PhysicalFileProvider(configFolder)));
                }
                    
#pragma warning disable CA1416 // Validate platform compatibility
                var isLinux = System.Runtime.InteropServices.RuntimeInformation
                    .IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux);
                if (isLinux)
                {
                    // AddJsonFile without the optional flag makes the file required, so a missing
                    // appsettings.linux.json fails configuration building; the return keeps the
                    // Windows file from also being added.
                    configuration.AddJsonFile("appsettings.linux.json");
                    return;
                }
                // On any platform that is neither Linux nor Windows no platform-specific file is
                // added.
                if (isWindows)
                    configuration.AddJsonFile("appsettings.windows.json");
#pragma warning restore CA1416 // Validate platform compatibility
            });
            // Built-in providers are cleared so Serilog, configured from the application
            // configuration on the next line, is the only logging output.
            hostBuilder.ConfigureLogging(loggingConfiguration => { loggingConfiguration.ClearProviders(); });
            hostBuilder.UseSerilog((hostingContext, loggerConfiguration) =>
                loggerConfiguration.ReadFrom.Configuration(hostingContext.Configuration));
            hostBuilder.ConfigureServices(ConfigureServices);
            hostBuilder.ConfigureWebHostDefaults(builder =>
                builder.Configure(Configure)
            );

            return hostBuilder;
        }

        private static void Configure(WebHostBuilderContext env, IApplicationBuilder app)
        {
            if (env.HostingEnvironment.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            
            // Each API version group gets its own Swagger document entry; for a group named v1 the
            // endpoint is /swagger/v1/swagger.json, labelled V1.
            if (_useSwagger)
            {
                app.UseSwagger();
                app.UseSwaggerUI(
                    options =>
                    {
                        var apiVersionProvider = app.ApplicationServices.GetService<IApiVersionDescriptionProvider>();
                        if (apiVersionProvider is not null)
                        {
                            foreach (var description in apiVersionProvider.ApiVersionDescriptions)
                            {
                                options.SwaggerEndpoint($"/swagger/{description.GroupName}/swagger.json",
                                    description.GroupName.ToUpperInvariant());
                            }
                        }
                    }
                );
            }
            // Order matters: routing must come before authentication and authorization so they see
            // the selected endpoint, and endpoints are mapped after them so controllers, the two
            // SignalR hubs and the Prometheus /metrics scrape endpoint are all behind the auth
            // middleware.
            app.UseResponseCompression();
            app.UseRouting();
            app.UseAuthentication();
            app.UseAuthorization();
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
                endpoints.MapHub<EventsHandlingHub>("/hub/EventsHandling");
                endpoints.MapHub<NotificationsHub>("/hub/Notifications");
                endpoints.MapMetrics("/metrics");
            });
            // Requests matching no endpoint fall through to default and static files, and finally
            // to the SPA middleware, which serves the front-end index for the remaining paths.
            app.UseDefaultFiles();
            app.UseSpaStaticFiles();
            app.UseSpa(spa =>
            {
                if (env.HostingEnvironment.IsDevelopment())
                {
                    // In development the React project is taken from a sibling folder of the
                    // content root; with content root /src/App the source path becomes
                    // /src/web-enterprise. GetParent returns null at a filesystem root, so the
                    // root itself is used then.
                    var dir = Directory.GetParent(env.HostingEnvironment.ContentRootPath) ??
                              new DirectoryInfo(env.HostingEnvironment.ContentRootPath);
                    spa.Options.SourcePath = Path.Combine(dir.FullName, "web-enterprise");
                    spa.UseReactDevelopmentServer(npmScript: "start");
                }
                else
                {
                    // Outside development the built front end is served from the AdminApp folder
                    // under the content root.
                    spa.Options.SourcePath = Path.Join(env.HostingEnvironment.ContentRootPath, "AdminApp");
                }
            });
        }

        /// <summary>
        /// Builds every storage backend the application uses; the database StorageService fills six
        /// of the twelve slots no matter which user and server schemes are configured.
        /// </summary>
        private static Storages CreateStorages(
            IConfiguration configuration,
            Lazy<DomainConfiguration> domainConfiguration,
            Lazy<LDAPAttributesNames> ldapAttributesNames,
            ILoggerFactory loggerFactory)
        {
            // Binds and validates the DataBaseConnection section, logging and throwing when it is
            // missing or invalid, with the validation messages appended to the exception text.
            StorageService CreateDataBaseStorage(IConfiguration config, ILoggerFactory logFactory)
            {
                var logger = logFactory.CreateLogger<DataBaseConfiguration>();
                var dataBaseConfiguration =
                    config.GetSection("DataBaseConnection").Get<DataBaseConfiguration>();
                if (dataBaseConfiguration == null)
                {
                    var e = new Exception(string.Format(ErrorsMessages.SectionIsNull, "DataBaseConnection"));
                    logger.LogError(e, e.Message);
                    throw e;
                }

                var sb = new StringBuilder();
                if (!dataBaseConfiguration.Validate(sb))
                {
                    var e = new Exception(
                        $"{string.Format(ErrorsMessages.SectionIsWrong, "DataBaseConnection")}{Environment.NewLine}{sb}");
                    logger.LogError(e, e.Message);
                    throw e;
                }
                // The section's Logging flag chooses between the real logger factory and a null
                // factory that discards all database log output.
                var storageService = new StorageService(
                    dataBaseConfiguration, GuardantService.Instance,
                    dataBaseConfiguration.Logging ? logFactory : Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance);
                // Blocks until asynchronous initialization finishes; a failure surfaces here as an
                // AggregateException and aborts storage creation.
                Task.WaitAll(storageService.InitAsync());
                return storageService;
            }
            
            IFilesStorage CreateFileStorage(IConfiguration config)
            {
                var folderFromSettings = config["ProfilesStorage:Folder"];
                // A missing or empty ProfilesStorage:Folder falls back to the process's current
                // directory.
                var folderPath = !String.IsNullOrEmpty(folderFromSettings) ? folderFromSettings : Directory.GetCurrentDirectory();
                return new LocalFolderFilesStorage(folderPath);
            }

            // The argument is evaluated immediately, so the database is created and initialized at
            // this point, before either repository factory runs.
            var database = new Lazy<StorageService>(CreateDataBaseStorage(configuration, loggerFactory));

            var (usersRepository, rolesRepository) = CreateRepositories(configuration, loggerFactory,
                database, domainConfiguration, ldapAttributesNames);
            var (videoServersRepository, analyticsServersRepository, nvrServersRepository) = CreateStorageForEquipmentConfigurations(configuration,
                database);
            var filesStorage = CreateFileStorage(configuration);
            return new Storages(
                usersRepository,
                rolesRepository,
                videoServersRepository,
                analyticsServersRepository,
                nvrServersRepository,
                database.Value,
                database.Value,
                database.Value,
                database.Value,
                database.Value,
                database.Value,
                filesStorage);
        }
        
        /// <summary>
        /// Groups the storages by role; one object may fill several roles, since StorageService
        /// implements many of these interfaces.
        /// </summary>
        private record Storages(
            IUsersRepository UsersRepository,
            IRolesRepository RolesRepository,
            IVideoServersConfigurationRepository VideoServersRepository,
            IAnalyticsServersConfigurationRepository AnalyticsServersRepository,
            INvrServersConfigurationRepository NvrServersRepository,
            IChannelsReservingConfigStorage ChannelsReservingConfigStorage,
            IChannelsReservingStateStorage ChannelsReservingStateStorage,
            IChannelsReservingHistoryStorage ChannelsReservingHistoryStorage,
            IUserActionsRepository UserActionsRepository,
            IEventsHandlingConfigStorage EventsHandlingConfigStorage,
            IEventsHandlingHistoryStorage EventsHandlingHistoryStorage,
            IFilesStorage FilesStorage);

        /// <summary>
        /// Resolving the three metric services makes the container build them before the host
        /// starts; a missing registration throws with the service name instead of letting the host
        /// run without that metric.
        /// </summary>
        private static void InitMetrics(IServiceProvider serviceProvider)
        {
            var metricOnlineUser = serviceProvider.GetService<MetricOnlineUserService>();
            if (metricOnlineUser is null)
            {
                throw new Exception(string.Format(ErrorsMessages.ServiceNotFound, nameof(MetricOnlineUserService)));
            }

            var metricOnlineVideoServers = serviceProvider.GetService<MetricOnlineVideoServersService>();
            if (metricOnlineVideoServers is null)
            {
                throw new Exception(string.Format(ErrorsMessages.ServiceNotFound, nameof(MetricOnlineVideoServersService)));
            }

            var metricOnlineAnalyticsServers = serviceProvider.GetService<MetricOnlineAnalyticsServersService>();
            if (metricOnlineAnalyticsServers is null)
            {
                throw new Exception(string.Format(ErrorsMessages.ServiceNotFound,
                    nameof(MetricOnlineAnalyticsServersService)));
            }
        }

        private static IPEndPoint ReadDominationListenerEndpoint(IConfigurationSection section)
        {
            // Defaults to all interfaces and port 8000 when the keys are missing; a present but
            // unparsable value throws (the binder has no IPAddress converter, so it is parsed here).
            var address = section["Address"] is { } text ? IPAddress.Parse(text) : IPAddress.Any;
            var port = section.GetValue("Port", 8000);
            return new IPEndPoint(address, port);
        }

        /// <summary>
        /// Reads the Admin section: a missing or empty Name falls back to a name taken from the
        /// environment, and a missing Password becomes an empty string.
        /// </summary>
        private static void ReadAdminProperties(
            IConfiguration configuration,
            IUsersRepository usersRepository,
            ILoggerFactory loggerFactory,
            out UserId adminId,
            out UserName adminName,
            out string adminPassword)
        {
            var adminSection = configuration.GetSection("Admin");
            var adminNameValue = adminSection?.GetValue<string?>("Name");
            adminName = !string.IsNullOrEmpty(adminNameValue)
                ? UserName.Parse(adminNameValue)
                : UserName.CreateFromEnvironment();
            adminPassword = adminSection?.GetValue<string?>("Password") ?? string.Empty;
            
            var adminIdString = adminSection?.GetValue<string?>("Id");
            // When Id is not a valid GUID, the administrator's id is found by looking up the user
            // with that name, blocking on the asynchronous repository call.
            if (Guid.TryParse(adminIdString, out var value))
            {
                adminId = new UserId(value);
            }
            else
            {
                using var reporter = ServiceReportersFactory<AuthService>.Create(loggerFactory).CreateUserOperationReporter(adminName, logLevel: LogLevel.Error,
                    method: "ReadAdminProperties");
                var userTask = usersRepository.TryGetUserByNameAsync(adminName, reporter, CancellationToken.None);
                UserDescription? user = null;
                try
                {
                    userTask.Wait();
                    user = userTask.Result;
                }
                catch (Exception e)
                {
                    reporter.UnknownError(e);
                }

                // If no user was found or the lookup failed, a new random GUID is used, so the
                // administrator id then changes on every start.
                adminId = user is not null ? user.UserIdentity.Id : new UserId(Guid.NewGuid());
            }
        }

        /// <summary>
        /// StorageScheme:Users picks the backend and the match is case-sensitive: DB uses the
        /// database for both roles, AD builds the directory repository, and anything else,
        /// including a missing key or db in lower case, uses debug repositories. The lazy domain
        /// and attribute settings are only evaluated for AD.
        /// </summary>
        internal static (IUsersRepository, IRolesRepository) CreateRepositories(
            IConfiguration configuration,
            ILoggerFactory loggerFactory,
            Lazy<StorageService> database,
            Lazy<DomainConfiguration> domainConfiguration,
            Lazy<LDAPAttributesNames> ldapAttributesNames)
        {
            (IUsersRepository, IRolesRepository) Instance =
                configuration["StorageScheme:Users"] switch
                {
                    "DB" => new ValueTuple<IUsersRepository, IRolesRepository>(database.Value, database.Value),
                    "AD" => CreateStoragesForAD(configuration, domainConfiguration.Value, ldapAttributesNames.Value,
                        loggerFactory),
                    _ => new ValueTuple<IUsersRepository, IRolesRepository>(new DebugUsersRepository(),
                        new DebugRolesRepository(new DebugUsersRepository(), new DebugServersRepository()))
                };

            return Instance;
        }

        internal static (IVideoServersConfigurationRepository, IAnalyticsServersConfigurationRepository,
            INvrServersConfigurationRepository) CreateStorageForEquipmentConfigurations(IConfiguration configuration,
                Lazy<StorageService> database)
            {
                // The lazy wrapper makes all three server roles share one DebugServersRepository,
                // created only when the non-DB branch is taken.
                var debugStorage = new Lazy<DebugServersRepository>();
                return configuration["StorageScheme:Servers"] switch
                {
                    "DB" => new ValueTuple<IVideoServersConfigurationRepository, IAnalyticsServersConfigurationRepository, INvrServersConfigurationRepository>(database.Value, database.Value, database.Value),
                    _ => new ValueTuple<IVideoServersConfigurationRepository, IAnalyticsServersConfigurationRepository, INvrServersConfigurationRepository>(debugStorage.Value, debugStorage.Value, debugStorage.Value)
                };
            }

        internal static (IUsersRepository, IRolesRepository) CreateStoragesForAD(
            IConfiguration configuration,
            DomainConfiguration domainConfiguration,
            LDAPAttributesNames ldapAttributesNames,
            ILoggerFactory loggerFactory)
        {
            // UsersCacheUpdateInterval is read as whole minutes: 15 gives a 15-minute interval,
            // while a missing or non-numeric value such as abc gives 60 minutes.
            var updateInterval = int.TryParse(configuration["StorageScheme:UsersCacheUpdateInterval"], out var res)
                ? TimeSpan.FromMinutes(res)
                : TimeSpan.FromMinutes(60);
            var reportersFactory = ServiceReportersFactory<AdUsersRepository>.Create(loggerFactory);
            using var reporter = reportersFactory.CreateUserGroupOperationReporter(
                userGroupName: domainConfiguration.RootGroup,
                logLevel: LogLevel.Error,
                method: "CreateStorages");
            var ldapLogger = reportersFactory.CreateLdapLogger();
            // Result blocks until the asynchronous creation completes, so the reporter declared
            // with using stays alive for the whole operation; the single repository then serves as
            // both the users and the roles repository.
            var adRepository = AdUsersRepository.CreateAsync(domainConfiguration, ldapAttributesNames, updateInterval, reporter, ldapLogger: ldapLogger);
            var repository = adRepository.Result;
            return (repository, repository);
        }

        /// <summary>
        /// Returns the domain settings without forcing the factory when they are absent: an
        /// already-created value is returned as is, an empty section or empty Domain gives null,
        /// and a factory that throws also gives null.
        /// </summary>
        private static DomainConfiguration? GetDomainConfigurationIfNotEmpty(IConfiguration configuration, Lazy<DomainConfiguration> domainConfigurationFactory)
        {
            bool IsDomainConfigurationEmpty(IConfiguration el)
            {
                var ldapConnectionSection = el.GetSection(ldapConnectionSectionName);
                var dConfig = ldapConnectionSection.Get<DomainConfiguration>();
                return dConfig is null || string.IsNullOrEmpty(dConfig.Domain);
            }
            
            if (domainConfigurationFactory.IsValueCreated) return domainConfigurationFactory.Value;
            
            if (IsDomainConfigurationEmpty(configuration))
            {
                return null;
            }

            try
            {
                return domainConfigurationFactory.Value;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Binds the LdapConnection section and, like the database settings, logs and throws when
        /// it is missing or fails validation, including the validation messages.
        /// </summary>
        private static DomainConfiguration GetDomainConfiguration(
            IConfiguration configuration,
            ILogger logger)
        {
            var ldapConnectionSection = configuration.GetSection(ldapConnectionSectionName);
            var domainConfiguration = ldapConnectionSection.Get<DomainConfiguration>();

            if (domainConfiguration == null)
            {
                var e = new Exception(string.Format(ErrorsMessages.SectionIsNull, ldapConnectionSectionName));
                logger.LogError(e, e.Message);
                throw e;
            }

            var sb = new StringBuilder();
            if (!domainConfiguration.Validate(sb))
            {
                var e = new Exception(
                    $"{string.Format(ErrorsMessages.SectionIsWrong, ldapConnectionSectionName)}{Environment.NewLine}{sb}");
                logger.LogError(e, e.Message);
                throw e;
            }

            return domainConfiguration;
        }

        /// <summary>
        /// When no LDAPAttributesNames section is present, the Active Directory preset is returned
        /// and the fallback is logged only at trace level.
        /// </summary>
        private static LDAPAttributesNames GetLDAPAttributesNames(
            IConfiguration configuration,
            ILoggerFactory loggerFactory)
        {
            var logger = loggerFactory.CreateLogger<AdUsersRepository>();
            var ldapAttributesNames = configuration.GetSection("LDAPAttributesNames").Get<LDAPAttributesNames>();
            if (ldapAttributesNames == null)
            {
                logger.LogTrace(
                    "Section 'LDAPAttributesNames' hasn't been found. ActiveDirectory preset is using.");
                return LDAPAttributesNames.CreateForAD();
            }

            return ldapAttributesNames;
        }
    }
}
