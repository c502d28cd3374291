/*
 * Holds the ILogger given at construction for the alarm dispatcher's logging interface.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.EventsHandling;

namespace TelreRex.Enterprise.Localization.Reporters
{
 /// <summary>
 /// Журнал событий диспетчера тревог
 /// </summary>
 internal sealed class HandlingEventsDispatcherLogger : IHandlingEventsDispatcherLogger
 {
  /// <summary>
  /// Set once in the constructor and never replaced.
  /// </summary>
  private readonly ILogger _logger;

  public HandlingEventsDispatcherLogger(ILogger logger)
  {
   _logger = logger;
  }
 }
}
