/*
 * Logs the switching of one reserved channel to and from backup channels. The reserved channel
 * comes from the constructor and is added to each message except UnknownError as a named
 * structured-log property. Nothing goes to an errors collector, so these events reach only the
 * log. Dispose ends the scope that was passed in.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Localization.Properties;
using System;

namespace TelreRex.Enterprise.Localization.Reporters
{
 /// <summary>
 /// Журнал событий
 /// </summary>
 internal sealed class ChannelsReservingSwitchOperationLogger(ChannelId<VideoServerId> reservedChannel,
                                                              ILogger logger,
                                                              IDisposable? logScope)
                       : IChannelsReservingSwitchOperationLogger
 {
  public void GetSettingsFailed()
  {
   // The resource text becomes part of the message template, so braces in it would be read as
   // placeholders; the appended hole binds reservedChannel.
   logger.LogWarning(Resource.ChannelsReserving_GetSettingsFailed + " ({reservedChannel})", reservedChannel);
  }

  /// <summary>
  /// Switches are normal work, so they are logged at Information.
  /// </summary>
  public void BackupChannelAcquiredFor(ChannelId<VideoServerId> backupChannelId)
  {
   // The two holes bind in order: reservedChannel, then backupChannelId.
   logger.LogInformation(Resource.ChannelsReserving_BackupChannelAcquired + " ({reservedChannel} -> {backupChannelId})",
                         reservedChannel, backupChannelId);
  }

  public void BackupChannelReleased(ChannelId<VideoServerId> backupChannelId)
  {
   logger.LogInformation(Resource.ChannelsReserving_BackupChannelReleased + " ({reservedChannel} -> {backupChannelId})",
                         reservedChannel, backupChannelId);
  }

  public void GetServerTimeFailed()
  {
   logger.LogWarning(Resource.ChannelsReserving_GetServerTimeFailed + " ({reservedChannel})", reservedChannel);
  }

  public void UnknownError(Exception exception)
  {
   logger.LogError(exception, Resource.UnknownError + ": " + exception.Message);
  }

  public void Dispose()
  {
   logScope?.Dispose();
  }
 }
}
