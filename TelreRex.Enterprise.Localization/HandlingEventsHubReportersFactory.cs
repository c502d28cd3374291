/*
 * Factory for events-handling reporters on the hub side. It takes the shared hub logger setup
 * under the fixed category "EventsHandlingHub" and adds one method. That method opens a keyed
 * logging scope and hands it, with the logger and the optional error collector, to a new reporter.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Localization.Reporters;
using System.Runtime.CompilerServices;

namespace TelreRex.Enterprise.Localization
{
    public class HandlingEventsHubReportersFactory : HubReportersFactory,
        IHandlingEventsHubReportersFactory
    {
        public HandlingEventsHubReportersFactory(ILoggerFactory loggerFactory) : base(loggerFactory, "EventsHandlingHub")
        { }

        public IEventsHandlingReporter CreateEventsHandlingReporter(
            HandlingEventId eventId, UserId? userId, IErrorsCollector? errors = null,
            LogLevel logLevel = LogLevel.Error, [CallerMemberName] string method = "")
        {
            var logger = LoggerFactory!.CreateLogger(LoggerName);

            var scopeDictionary = new Dictionary<string, object>
            {
                { "Method", method }, { "EventId", eventId }
            };

            // UserId goes in only when present. A call for event E with no user gives the scope
            // {Method, EventId} and no UserId key.
            if (userId is not null)
                scopeDictionary.Add("UserId", userId);

            var dispatcherScope = logger.BeginScope(scopeDictionary);

            return new EventsHandlingReporter(logger, errors, logLevel, dispatcherScope);
        }
    }
}
