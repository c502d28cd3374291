/*
 * Declares a repository of active channel replacements. It can add one, remove one by its reserved
 * and backup channel pair, list them all, or look one up by channel.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.ChannelsReserving;

public interface IChannelsSwitchingRepository
{
    void AddSwitching(ChannelReplacement reserving);
    
    void RemoveSwitching(
        ChannelId<VideoServerId> reservedChannel, ChannelId<VideoServerId> backupChannel);

    IReadOnlyList<ChannelReplacement> GetAllReserving();

    /// <summary>
    /// On a true result, NotNullWhen marks replacement as non-null.
    /// </summary>
    bool TryGetReservingFor(
        ChannelId<VideoServerId> channelId, [NotNullWhen(true)] out ChannelReplacement? replacement);
}
