/*
 * Writes the server events stream's diagnostics straight to the given ILogger and has no errors
 * collector, so whatever is reported here goes only to the log.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Localization.Properties;
using System;

namespace TelreRex.Enterprise.Localization.Reporters
{
 /// <summary>
 /// Журнал событий потока событий сервера
 /// </summary>
 internal sealed class EventsStreamLogger(ILogger logger,
                                          IDisposable? logScope)
                       : IEventsSourceLogger
 {
  /// <summary>
  /// msg is a log template; args fill its placeholders.
  /// </summary>
  public void Trace(string msg, params object[] args)
  {
   logger.LogTrace(msg, args);
  }

  public void UnknownStreamingError(Exception ex)
  {
   // Logged at Error with the exception attached. The text is the localized prefix, a colon and
   // the exception message.
   logger.LogError(ex, Resource.EventsStream_UnknownError + ": " + ex.Message);
  }

  public void InvalidDataFormat(string message)
  {
   // Logged at Warning with no exception object. The given message is appended after the localized
   // prefix and a colon.
   logger.LogWarning(Resource.EventsStream_InvalidDataFormat + ": " + message);
  }

  public void CreateTokenError(Exception ex)
  {
   logger.LogError(ex, Resource.CreateTokenError + " (" + ex.Message + ")");
  }

  public void Dispose()
  {
   // Ends the scope passed in at construction. With a null scope, Dispose does nothing.
   logScope?.Dispose();
  }
 }
}
