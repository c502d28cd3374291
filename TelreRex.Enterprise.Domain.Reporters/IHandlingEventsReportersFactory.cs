/*
 * Declares the factory that event-handling code uses to get its loggers and reporters: a
 * dispatcher logger, an events-source logger per server, and reporters scoped to a role, a user,
 * repository access or one handled event. Each reporter method takes a log level that defaults to
 * Error and a method argument that CallerMemberName fills with the calling member's name when the
 * caller leaves it out.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.UsersConfig;
using System.Runtime.CompilerServices;

namespace TelreRex.Enterprise.Domain.Reporters;

public interface IHandlingEventsReportersFactory
{
    IHandlingEventsDispatcherLogger CreateDispatcherLogger();

    ISearchAllUsersForRoleReporter CreateSearchAllUsersForRoleReporter(RoleId roleId,
                                                                       LogLevel logLevel = LogLevel.Error,
                                                                       [CallerMemberName] string method = "");

    IRepositoryReporter CreateRepositoryReporter(LogLevel logLevel = LogLevel.Error,
                                                 [CallerMemberName] string method = "");

    IUserOperationReporter CreateUserOperationReporter(UserId userId,
                                                       LogLevel logLevel = LogLevel.Error,
                                                       [CallerMemberName] string method = "");

    /// <summary>
    /// Generic over the id type, so any IServerId implementation can be passed; unlike the other
    /// members it takes no log level or caller name.
    /// </summary>
    IEventsSourceLogger CreateEventsSourceLogger<TServerId>(TServerId serverId)
        where TServerId : IServerId;

    /// <summary>
    /// userId is nullable, so an event can be reported without a user; errors defaults to null, so
    /// callers that gather no errors can omit it.
    /// </summary>
    IEventsHandlingReporter CreateEventsHandlingReporter(HandlingEventId eventId,
                                                         UserId? userId,
                                                         IErrorsCollector? errors = null,
                                                         LogLevel logLevel = LogLevel.Error,
                                                         [CallerMemberName] string method = "");
}
