/*
 * Callbacks for property lookups that miss: a server, a channel, a video-server out pin or an
 * event. Common failures come from ICommonReporter.
 */
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.Infrastructure;

public interface IServerPropertiesReaderReporter<in TServerId> : ICommonReporter
    where TServerId : IServerId
{
    void ServerNotFound(TServerId serverId);

    void ChannelNotFound(TServerId serverId, uint channelId);

    void OutPinNotFound(VideoServerId serverId, uint channelId, uint pinId);

    void EventNotFound(int eventId);
}
