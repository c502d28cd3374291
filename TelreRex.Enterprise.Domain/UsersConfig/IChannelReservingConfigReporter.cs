using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UsersConfig;

/// <summary>
/// Failures while the channels reserving configuration is changed.
/// </summary>
public interface IChannelReservingConfigReporter : IServersOperationReporter<VideoServerId>
{
    /// <summary>
    /// The server cannot become a backup server while its own channels are reserved.
    /// </summary>
    void VideoServerIsReserving(VideoServerId serverId, string title);
}

/// <summary>
/// Failures while a user is moved to another group.
/// </summary>
public interface IMoveUserToGroupReporter : IUserOperationReporter, IUserGroupOperationReporter
{
}
