using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Localization.Properties;
using System;

namespace TelreRex.Enterprise.Localization.Reporters
{
 /// <summary>
 /// Журнал событий
 /// </summary>
 internal sealed class ConnectedUsersWatcherLogger(ILogger logger,
                                                   IDisposable? logScope)
                       : IConnectedUsersWatcherLogger
 {
  public void GetConnectedClientsError(Exception exception)
  {
   logger.LogError(exception, Resource.GetConnectedClientsError + ": " + exception.Message);
  }

  /// <summary>
  /// Ends the scope that tags the entries with the server id.
  /// </summary>
  public void Dispose()
  {
   logScope?.Dispose();
  }
 }
}
