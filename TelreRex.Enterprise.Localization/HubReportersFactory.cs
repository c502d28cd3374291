/*
 * Abstract base for hub reporter factories; a subclass supplies the logger category through the
 * constructor. Both methods create a logger in that category and open a scope holding the calling
 * method plus a connection id or a user name. Each then gives logger and scope to a new reporter
 * with no error collector.
 */
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Localization.Reporters;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;

namespace TelreRex.Enterprise.Localization
{
    public abstract class HubReportersFactory : IHubReportersFactory
    {
        protected readonly ILoggerFactory LoggerFactory;

        protected string LoggerName { get; }

        /// <summary>
        /// A new Localization instance is created with each factory object and exposed through
        /// ILocalization.
        /// </summary>
        public ILocalization Localization { get; } = new Reporters.Localization();

        protected HubReportersFactory(ILoggerFactory loggerFactory, string loggerName)
        {
            LoggerFactory = loggerFactory;
            LoggerName = loggerName;
        }

        public ICommonReporter CreateCommonLogger(string connectionId, 
            LogLevel logLevel = LogLevel.Error, [CallerMemberName] string method = "")
        {
            var logger = LoggerFactory!.CreateLogger(LoggerName);

            var scope = logger.BeginScope(new Dictionary<string, object> 
            { 
                { "Method", method },
                { "ConnectionId", connectionId }
            });

            return new CommonReporter(logger, null, logLevel, scope);
        }

        /// <summary>
        /// Unlike CreateCommonLogger, method has no [CallerMemberName], so callers must pass it to
        /// get a non-empty Method entry.
        /// </summary>
        public IAuthorizedUserOperationReporter CreateAuthorizedUserOperationReporter(UserName userName, 
            LogLevel logLevel = LogLevel.Error, string method = "")
        {
            var logger = LoggerFactory!.CreateLogger(LoggerName);

            var scope = logger.BeginScope(new Dictionary<string, object> 
            { 
                { "Method", method }, { "UserName", userName }
            });

            return new AuthorizedUserOperationReporter(logger, null, logLevel, scope);
        }
    }
}
