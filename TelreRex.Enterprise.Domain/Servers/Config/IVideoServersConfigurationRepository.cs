/*
 * Store of video-server configurations: the shared repository contract plus storing a server's
 * public key bytes, whose outcome is a bool.
 */
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.System;

namespace TelreRex.Enterprise.Domain.Servers.Config;

public interface IVideoServersConfigurationRepository : 
    IServersConfigurationRepository<VideoServerId, VideoServerConfiguration, VideoServerIdentity>
{
    Task<bool> TryUpdatePublicKeyAsync(
        VideoServerId serverId, byte[] publicKey,
        IServerConfigurationReporter reporter, CancellationToken cancellationToken);
}
