/*
 * Maps a video server's uint internal user ids to UserId, either one at a time or as a whole
 * dictionary, and reacts to user disconnects.
 */
using TelreRex.Enterprise.Domain.Shared;
using System.Diagnostics.CodeAnalysis;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Domain.Servers.Connection;

public interface IUserIdsMatches
{
    bool TryGet(VideoServerId serverId, uint internalId,
        IServerOperationReporter reporter, out UserId id);

    bool TryGetAllMatches(VideoServerId serverId, IServerOperationReporter reporter,
        [NotNullWhen(true)] out IReadOnlyDictionary<uint, UserId>? userIdsMatches);

    void OnUserDisconnected(UserId userId);
}
