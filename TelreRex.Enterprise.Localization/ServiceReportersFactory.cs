/*
 * Creates reporters and loggers whose category comes from the type argument T through
 * ILoggerFactory.CreateLogger<T>, so everything one instance makes logs under the same type-based
 * category. Outside subclasses, instances come only from the static Create method, since the
 * constructor is protected. The class holds just the logger factory. Most methods open a logging
 * scope from a dictionary of the calling method name, an identifier, or both. They then pass
 * logger, optional error collector, level and scope to a new reporter, while the watcher and LDAP
 * loggers get no scope from here.
 */
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Reporters;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Localization.Reporters;
using System.Runtime.CompilerServices;

namespace TelreRex.Enterprise.Localization
{
    public class ServiceReportersFactory<T> : IReportersFactory
    {
        /// <summary>
        /// All creation methods share it, and each call asks it for a fresh logger rather than
        /// caching one.
        /// </summary>
        protected readonly ILoggerFactory LoggerFactory;

        protected ServiceReportersFactory(ILoggerFactory loggerFactory)
        {
            LoggerFactory = loggerFactory;
        }

        /// <summary>
        /// Example: Create(factory) on ServiceReportersFactory&lt;T&gt;, with T a service class,
        /// gives loggers whose category is that class's full type name.
        /// </summary>
        public static IReportersFactory Create(ILoggerFactory loggerFactory)
        {
            return new ServiceReportersFactory<T>(loggerFactory);
        }

        /// <summary>
        /// The watcher loggers take a function from server id to error collector instead of a
        /// single collector, and no scope is opened for them.
        /// </summary>
        public IVideoServersWatcherLogger CreateVideoServersWatcherLogger(
            Func<VideoServerId, IErrorsCollector> getOrCreateFor)
        {
            var logger = LoggerFactory.CreateLogger<T>();
            return new VideoServersWatcherLogger(logger, getOrCreateFor);
        }

        /// <summary>
        /// Same shape as the video watcher, keyed by AnalyticsServerId.
        /// </summary>
        public IAnalyticsServersWatcherLogger CreateAnalyticsServersWatcherLogger(
            Func<AnalyticsServerId, IErrorsCollector> getOrCreateFor)
        {
            var logger = LoggerFactory.CreateLogger<T>();
            return new AnalyticsServersWatcherLogger(logger, getOrCreateFor);
        }

        /// <summary>
        /// The reserved channel goes both into the scope and into the logger's constructor; the
        /// scope has no Method entry.
        /// </summary>
        public IChannelsReservingSwitchOperationLogger CreateChannelsReservingSwitchOperationLogger(
            ChannelId<VideoServerId> reservedChannel)
        {
            var logger = LoggerFactory.CreateLogger<T>();

            var loggerScopeInfo = new Dictionary<string, object>
            {
                { "ReservedChannel", reservedChannel }
            };

            var loggerScope = logger.BeginScope(loggerScopeInfo);

            return new ChannelsReservingSwitchOperationLogger(reservedChannel, logger, loggerScope);
        }

        /// <summary>
        /// The scope holds only the server id, so entries from this logger carry ServerId but no
        /// caller name.
        /// </summary>
        public IConnectedUsersWatcherLogger CreateConnectedUsersWatcherLogger(VideoServerId serverId)
        {
            var logger = LoggerFactory.CreateLogger<T>();

            var loggerScopeInfo = new Dictionary<string, object>
            {
                { "ServerId", serverId }
            };

            var loggerScope = logger.BeginScope(loggerScopeInfo);

            return new ConnectedUsersWatcherLogger(logger, loggerScope);
        }

        public ILdapLogger CreateLdapLogger()
        {
            // Built from a plain logger with no scope, level or error collector.
            return new LdapLogger(LoggerFactory.CreateLogger<T>());
        }

        /// <summary>
        /// When method is omitted, [CallerMemberName] fills in the caller's name, so a call from
        /// Reload gives the scope {Method: "Reload"}. errors stays null unless supplied.
        /// </summary>
        public ICommonReporter CreateCommonReporter(IErrorsCollector? errors = null, 
            LogLevel logLevel = LogLevel.Error, [CallerMemberName] string method = "")
        {
            var logger = LoggerFactory.CreateLogger<T>();
            var scope = logger.BeginScope(new Dictionary<string, object> { { "Method", method } });

            return new CommonReporter(logger, errors, logLevel, scope);
        }

        /// <summary>
        /// This method and the later method-only reporters (server configuration, channel
        /// reserving, channel settings) share one pattern. Each builds a {Method} scope plus a
        /// caller-supplied collector and level, and they differ only in the reporter type created.
        /// </summary>
        public IRepositoryReporter CreateRepositoryReporter(IErrorsCollector? errors = null, 
            LogLevel logLevel = LogLevel.Error, [CallerMemberName] string method = "")
        {
            var logger = LoggerFactory.CreateLogger<T>();
            var scope = logger.BeginScope(new Dictionary<string, object> { { "Method", method } });

            return new RepositoryReporter(logger, errors, logLevel, scope);
        }

        public IGuardantErrorReporter CreateGuardantErrorReporter(IErrorsCollector? errors = null, 
            LogLevel logLevel = LogLevel.Error, [CallerMemberName] string method = "")
        {
            var logger = LoggerFactory.CreateLogger<T>();
            var scope = logger.BeginScope(new Dictionary<string, object> { { "Method", method } });

            return new GuardantErrorReporter(logger, errors, logLevel, scope);
        }

        /// <summary>
        /// The user id goes only into the scope; it is not passed to the reporter itself.
        /// </summary>
        public ISearchAllRolesForUserReporter CreateSearchAllRolesForUserReporter(UserId userId, 
            IErrorsCollector? errors = null, LogLevel logLevel = LogLevel.Error, 
            [CallerMemberName] string method = "")
        {
            var logger = LoggerFactory.CreateLogger<T>();
            var scope = logger.BeginScope(new Dictionary<string, object> 
            { 
                { "Method", method },
                { "UserId", userId }
            });

            return new SearchAllRolesForUserReporter(logger, errors, logLevel, scope);
        }

        /// <summary>
        /// serverId goes into the scope as object. The reporter is typed by TId but does not
        /// receive the id.
        /// </summary>
        public IServerOperationReporter CreateServerOperationReporter<TId>(TId serverId, 
            IErrorsCollector? errors = null, LogLevel logLevel = LogLevel.Error, 
            [CallerMemberName] string method = "") where TId : IServerId
        {
            var logger = LoggerFactory.CreateLogger<T>();

            var scope = logger.BeginScope(new Dictionary<string, object> 
            { 
                { "Method", method }, 
                { "ServerId", serverId } 
            });

            return new ServerOperationReporter<TId>(logger, errors, logLevel, scope);
        }

        public IServerConfigurationReporter CreateServerConfigurationReporter(IErrorsCollector? errors = null, 
            LogLevel logLevel = LogLevel.Error, [CallerMemberName] string method = "")
        {
            var logger = LoggerFactory.CreateLogger<T>();
            var scope = logger.BeginScope(new Dictionary<string, object> { { "Method", method } });

            return new ServerConfigurationReporter(logger, errors, logLevel, scope);
        }

        public IChannelReservingReporter CreateChannelReservingReporter(IErrorsCollector? errors = null, 
            LogLevel logLevel = LogLevel.Error, [CallerMemberName] string method = "")
        {
            var logger = LoggerFactory.CreateLogger<T>();
            var scope = logger.BeginScope(new Dictionary<string, object> { { "Method", method } });

            return new ChannelReservingReporter(logger, errors, logLevel, scope);
        }

        public IChannelSettingsReaderWriterReporter CreateChannelSettingsReaderWriterReporter(
            IErrorsCollector? errors = null, LogLevel logLevel = LogLevel.Error, 
            [CallerMemberName] string method = "")
        {
            var logger = LoggerFactory.CreateLogger<T>();
            var scope = logger.BeginScope(new Dictionary<string, object> { { "Method", method } });

            return new ChannelSettingsReaderWriterReporter(logger, errors, logLevel, scope);
        }

        /// <summary>
        /// Keyed by user name rather than by id, unlike the user reporter in the events-handling
        /// factory.
        /// </summary>
        public IUserOperationReporter CreateUserOperationReporter(UserName userName, 
            IErrorsCollector? errors = null, LogLevel logLevel = LogLevel.Error, 
            [CallerMemberName] string method = "")
        {
            var logger = LoggerFactory.CreateLogger<T>();

            var scope = logger.BeginScope(new Dictionary<string, object> 
            { 
                { "Method", method }, 
                { "UserName", userName } 
            });

            return new UserOperationReporter(logger, errors, logLevel, scope);
        }

        /// <summary>
        /// method has no [CallerMemberName] here, so Method stays empty unless passed. roleId is
        /// given to both the scope and the reporter.
        /// </summary>
        public ISearchAllUsersForRoleReporter CreateSearchAllUsersForRoleReporter(RoleId roleId, 
            IErrorsCollector? errors = null, LogLevel logLevel = LogLevel.Error, 
            string method = "")
        {
            var logger = LoggerFactory.CreateLogger<T>();
            var scope = logger.BeginScope(new Dictionary<string, object> 
            { 
                { "Method", method }, { "RoleId", roleId } 
            });

            return new SearchAllUsersForRoleReporter(roleId, logger, errors, logLevel, scope);
        }

        /// <summary>
        /// The group name is a plain string copied into the scope as given.
        /// </summary>
        public IUserGroupOperationReporter CreateUserGroupOperationReporter(string userGroupName, 
            IErrorsCollector? errors = null, LogLevel logLevel = LogLevel.Error, 
            [CallerMemberName] string method = "")
        {
            var logger = LoggerFactory.CreateLogger<T>();
            var scope = logger.BeginScope(new Dictionary<string, object> 
            { 
                { "Method", method }, { "UserGroupName", userGroupName } 
            });

            return new UserGroupOperationReporter(logger, errors, logLevel, scope);
        }

        /// <summary>
        /// As in CreateSearchAllUsersForRoleReporter, method lacks [CallerMemberName]. The server
        /// id is boxed into the scope when TServerId is a value type, and the reporter gets only
        /// the type.
        /// </summary>
        public IServerPermissionsCompositionReporter CreateServerPermissionsCompositionReporter<TServerId>(
            TServerId serverId, IErrorsCollector? errors = null, 
            LogLevel logLevel = LogLevel.Error, string method = "") where TServerId : IServerId
        {
            var logger = LoggerFactory.CreateLogger<T>();

            var scope = logger.BeginScope(new Dictionary<string, object> 
            { 
                { "Method", method },
                { "ServerId", serverId } 
            });

            return new ServerPermissionsCompositionReporter<TServerId>(logger, errors, logLevel, scope);
        }
    }
}
