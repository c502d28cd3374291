/*
 * Supplies descriptions for a video server: its user events, fetched asynchronously, and a camera
 * channel's out pins, fetched synchronously. Misses go to the properties reporter.
 */
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using System.Diagnostics.CodeAnalysis;

namespace TelreRex.Enterprise.Domain.Infrastructure;

public interface IVideoServersComponentsDescriptionsCache
{
    /// <summary>
    /// A null result means no descriptions were obtained; ValueTask lets an implementation finish
    /// synchronously.
    /// </summary>
    ValueTask<IReadOnlyList<UserEventDescription>?> TryGetUserEventsDescriptionsAsync(VideoServerId serverId,
        IServerPropertiesReaderReporter<VideoServerId> reporter,
        CancellationToken cancellationToken);

    bool TryGetCameraOutPinsDescriptions(VideoServerId serverId, uint channelId,
        IServerPropertiesReaderReporter<VideoServerId> reporter,
        [NotNullWhen(true)] out IReadOnlyList<CameraPinDescription>? outPins);
}
