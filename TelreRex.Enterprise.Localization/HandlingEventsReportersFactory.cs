/*
 * Builds reporters and loggers for events handling from one ILoggerFactory. Each method creates a
 * logger under "EventsHandling" or a dotted sub-category of it. Most also open a scope from a
 * dictionary of call details and pass logger and scope to a new reporter. The factory holds no
 * state beyond the logger factory, and it disposes none of the scopes it opens. Reporters made
 * here get no error collector, except those from CreateEventsHandlingReporter.
 */
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Localization.Reporters;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;

namespace TelreRex.Enterprise.Localization
{
    public class HandlingEventsReportersFactory : IHandlingEventsReportersFactory
    {
        private readonly ILoggerFactory _loggerFactory;
        /// <summary>
        /// This is the base category; the dispatcher and events-source loggers append ".Dispatcher"
        /// and ".EventsSource". Filter rules written for "EventsHandling" therefore also reach
        /// them, unless a more specific rule matches.
        /// </summary>
        private const string LoggerName = "EventsHandling";

        public HandlingEventsReportersFactory(ILoggerFactory loggerFactory)
        {
            _loggerFactory = loggerFactory;
        }

        public IHandlingEventsDispatcherLogger CreateDispatcherLogger()
        {
            var logger = _loggerFactory!.CreateLogger($"{LoggerName}.Dispatcher");
            return new HandlingEventsDispatcherLogger(logger);
        }

        /// <summary>
        /// method carries no [CallerMemberName], so the scope's Method entry is whatever the caller
        /// passes, and empty by default.
        /// </summary>
        public ISearchAllUsersForRoleReporter CreateSearchAllUsersForRoleReporter(RoleId roleId, 
            LogLevel logLevel = LogLevel.Error, string method = "")
        {
            var logger = _loggerFactory!.CreateLogger(LoggerName);
            var scope = logger.BeginScope(new Dictionary<string, object> 
            { 
                { "Method", method }, { "RoleId", roleId } 
            });

            return new SearchAllUsersForRoleReporter(roleId, logger, null, logLevel, scope);
        }

        public IUserOperationReporter CreateUserOperationReporter(
            UserId userId, LogLevel logLevel = LogLevel.Error, [CallerMemberName] string method = "")
        {
            var logger = _loggerFactory!.CreateLogger(LoggerName);
            var scope = logger.BeginScope(new Dictionary<string, object> 
            { 
                { "Method", method }, { "UserId", userId } 
            });

            return new UserOperationReporter(logger, null, logLevel, scope);
        }

        public IRepositoryReporter CreateRepositoryReporter(LogLevel logLevel = LogLevel.Error, 
            [CallerMemberName] string method = "")
        {
            var logger = _loggerFactory!.CreateLogger(LoggerName);
            var scope = logger.BeginScope(new Dictionary<string, object> { { "Method", method } });

            return new RepositoryReporter(logger, null, logLevel, scope);
        }

        /// <summary>
        /// TServerId is constrained to IServerId. The id is stored as object in the scope, so a
        /// value-type id is boxed.
        /// </summary>
        public IEventsSourceLogger CreateEventsSourceLogger<TServerId>(TServerId serverId) where TServerId : IServerId
        {
            var logger = _loggerFactory!.CreateLogger($"{LoggerName}.EventsSource");

            var scope = logger.BeginScope(new Dictionary<string, object>
            {
                { "ServerId", serverId }
            });

            return new EventsStreamLogger(logger, scope);
        }

        public IEventsHandlingReporter CreateEventsHandlingReporter(
            HandlingEventId eventId, UserId? userId, IErrorsCollector? errors = null,
            LogLevel logLevel = LogLevel.Error, [CallerMemberName] string method = "")
        {
            var logger = _loggerFactory!.CreateLogger(LoggerName);

            var scopeDictionary = new Dictionary<string, object>
            {
                { "Method", method }, { "EventId", eventId }
            };

            // This is the same conditional key as in the hub variant: a null userId leaves the
            // UserId key out rather than storing a null value.
            if (userId is not null)
                scopeDictionary.Add("UserId", userId);

            var dispatcherScope = logger.BeginScope(scopeDictionary);

            return new EventsHandlingReporter(logger, errors, logLevel, dispatcherScope);
        }
    }
}
