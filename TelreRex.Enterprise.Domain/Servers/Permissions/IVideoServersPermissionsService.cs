/*
 * Video-server permission service: both base contracts, with ServerPermissions used for the
 * composition and for its list entries, plus a map of channel permissions for a given list of
 * channels.
 */
using TelreRex.Enterprise.Domain.Shared;
using System.Diagnostics.CodeAnalysis;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Domain.Servers.Permissions;

public interface IVideoServersPermissionsService : 
    IServersPermissionsService<VideoServerId>,
    IServersPermissionsEnhancedService<VideoServerId, ServerPermissions, ServerPermissions>
{    
    Task<IReadOnlyDictionary<ChannelId<VideoServerId>, ChannelPermissions>>
        TryGetChannelsPermissionsCompositionAsync(UserId userId, IReadOnlyList<ChannelId<VideoServerId>> channels,
        IServersPermissionsCompositionReporter<VideoServerId> reporter, CancellationToken cancellationToken);
}
