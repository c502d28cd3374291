/*
 * Extends IHubReportersFactory with a way to create a reporter for one handled event and an
 * optional user, so one factory supplies that reporter alongside the inherited localization,
 * common and authorized-user reporters. The method repeats the signature declared on
 * IHandlingEventsReportersFactory.
 */
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;

namespace TelreRex.Enterprise.Domain.Reporters;

public interface IHandlingEventsHubReportersFactory : IHubReportersFactory
{
    IEventsHandlingReporter CreateEventsHandlingReporter(HandlingEventId eventId,
                                                         UserId? userId,
                                                         IErrorsCollector? errors = null,
                                                         LogLevel logLevel = LogLevel.Error,
                                                         [CallerMemberName] string method = "");
}
