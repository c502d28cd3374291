/*
 * Logs events from watching connected video servers and from the listener that accepts them, with
 * one sealed class implementing both logger interfaces. For most per-server events, it takes the
 * collector for that server from the injected factory and adds the localized message. It then logs
 * the event with id, host, port and, where given, title as structured arguments. Connect and read
 * failures are errors, unauthorized access is a warning, access denial and accept failures are
 * information, and routine connection changes and key or signature problems are trace.
 * Listener-wide errors, received connections and the two user-notification errors only log and
 * touch no collector.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.Servers.Connection;
using System;
using TelreRex.Enterprise.Localization.Properties;
using TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Localization.Reporters
{
 /// <summary>
 /// Журнал событий
 /// </summary>
 internal sealed class VideoServersWatcherLogger(ILogger logger, 
                                          Func<VideoServerId, IErrorsCollector> getErrorsCollector) 
                       : IVideoServersWatcherLogger, 
                         IUplinkServersListenerLogger
 {
  public void StartListeningError(Exception exception)
  {
   // The exception message is formatted into the resource text, and the exception itself is passed
   // too so that its details reach the log.
   logger.LogError(exception,
                   string.Format(Resource.ListenerLogger_StartListeningError, exception.Message));
  }

  public void UnauthorizedAccess(VideoServerId serverId, 
                                 string host, 
                                 ushort port,
                                 string title)
  {
   // This is logged as a warning, and the title goes only to the log, not into the collected text.
   var m = Resource.ListenerLogger_ServerAuthentificationError;
   getErrorsCollector(serverId).Add(m);
   logger.LogWarning(m + " ({serverId}, {host}:{port}, '{title}')", serverId, host, port, title);
  }

  public void ConnectError(VideoServerId serverId, 
                           string host, 
                           ushort port,
                           string title, 
                           Exception exception)
  {
   var m = Resource.ListenerLogger_ConnectError;
   getErrorsCollector(serverId).Add(m);
   // The exception message is concatenated into the template text, while id, host, port and title
   // go in as structured arguments.
   logger.LogError(exception, m + ": " + exception.Message + "  ({serverId}, {host}:{port}, '{title}')", serverId, host, port, title);
  }

  public void ServerAccessDenied(VideoServerId serverId,
                                 string host,
                                 ushort port,
                                 string title,
                                 AccessLevel accessLevel)
  {
   var m = Resource.ListenerLogger_ServerAccessDenied;
   getErrorsCollector(serverId).Add(m);
   // The access level is logged as a fifth argument, while the collector receives only the generic
   // text.
   logger.LogInformation(m + " ({serverId}, {host}:{port}, '{title}', {accessLevel})", serverId, host, port, title
    , accessLevel);
  }

  public void ServerReadPropertiesError(VideoServerId serverId, 
                                        string host,
                                        ushort port,
                                        Exception exception)
  {
   var m = Resource.ListenerLogger_ServerReadPropertiesError;
   getErrorsCollector(serverId).Add(m);
   // There is no title here; only id, host and port are logged alongside the exception.
   logger.LogError(exception,
                   m + " ({serverId}, {host}:{port})", serverId, host, port);
  }

  public void AcceptTcpClientError(Exception exception)
  {
   // This is logged at information level even though it carries an exception.
   logger.LogInformation(exception,
                   string.Format(Resource.AcceptTcpClientError, exception.Message));
  }

  public void ConnectionReceived(VideoServerId serverId, string host, ushort port, string title)
  {
   // Nothing is collected, only a trace entry is written.
   logger.LogTrace(Resource.ListenerLogger_ConnectionReceived + " ({serverId}, {host}:{port}, '{title}')", serverId, host, port, title);
  }

  public void ConnectionLost(VideoServerId serverId, string host, ushort port)
  {
   var m = Resource.ListenerLogger_ConnectionLost;
   getErrorsCollector(serverId).Add(m);
   // This is collected as an error for the server even though it is logged only at trace level.
   logger.LogTrace(m + " ({serverId}, {host}:{port})", serverId, host, port);
  }

  public void ConnectionConflict(VideoServerId serverId, string host, ushort port, string title)
  {
   var m = Resource.ListenerLogger_ConnectionConflict;
   getErrorsCollector(serverId).Add(m);
   logger.LogTrace(m + " ({serverId}, {host}:{port}, '{title}')", serverId, host, port, title);
  }

  public void InvalidKey(VideoServerId serverId, string host, ushort port, string title)
  {
   var m = Resource.ListenerLogger_InvalidKey;
   getErrorsCollector(serverId).Add(m);
   logger.LogTrace(m + " ({serverId}, {host}:{port}, '{title}')", serverId, host, port, title);
  }

  public void InvalidSignature(VideoServerId serverId, string host, ushort port, string title)
  {
   var m = Resource.ListenerLogger_InvalidSignature;
   getErrorsCollector(serverId).Add(m);
   logger.LogTrace(m + " ({serverId}, {host}:{port}, '{title}')", serverId, host, port, title);
  }

  public void UpgradedPermissionsSendingError(VideoServerId serverId, 
                                              UserIdentity user,
                                              Exception exception)
  {
   // serverId and user are not used; only the exception and the resource text are logged.
   logger.LogError(exception, Resource.UpgradedPermissionsSendingError);
  }

  public void RemoveUserNotificationError(VideoServerId serverId,
                                              UserIdentity user,
                                              Exception exception)
  {
   // The resource is used directly as the template, with the user's name as its single structured
   // argument.
   logger.LogError(exception, Resource.RemoveUserNotificationErrorTemplate, user.UserName);
  }

    public void OutdatedVersionWarning(VideoServerId serverId, string serverVersion)
    {
        // The version string is formatted into the text, which is then passed to the log as an
        // argument rather than as template.
        var m = string.Format(Resource.OutdatedVersionWarning, serverVersion);
        getErrorsCollector(serverId).Add(m);
        logger.LogTrace("{Message} ({serverId})", m, serverId);

    }
 }
}
