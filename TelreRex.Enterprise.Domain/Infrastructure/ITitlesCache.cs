/*
 * Gives display titles for servers and channels, or all of a server's channel titles keyed by uint
 * channel id.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.Infrastructure;

public interface ITitlesCache<TServerId> where TServerId : IServerId
{
    string GetServerTitle(TServerId id);
        
    string GetChannelTitle(ChannelId<TServerId> channelId);
        
    IReadOnlyDictionary<uint, string> GetChannelsTitlesCache(TServerId serverId);
}
