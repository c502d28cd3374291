/*
 * Tracks connected video servers and their approve requests, which can be listed, cleared,
 * approved with permissions or refused with a token. It also answers licence questions: the
 * channels needed, the channels approved for each server, and changes in the remaining count.
 */
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using System.Diagnostics.CodeAnalysis;
using TelreRex.Enterprise.Domain.Shared.Security;

namespace TelreRex.Enterprise.Domain.Servers.Connection;

public interface IConnectedVideoServersWatcher : IConnectedServersWatcher<VideoServerId>
{
    uint GetNecessaryLicenseCount();

    event Action<IConnectedVideoServersWatcher, ServersListChangedArgs<VideoServerIdentity>> RequestListChanged;
    event Action<int> LicensedChannelsRemainderChanged;

    bool TryGetServerInfo(VideoServerId serverId, [NotNullWhen(true)]out VideoServerInfo? serverInfo);

    IReadOnlyList<ServerApproveRequest> GetRequests();

    void ClearRequests();
    
    /// <summary>
    /// Approval needs the user's identity and permissions, while refusal needs only the user's id
    /// and name.
    /// </summary>
    Task<bool> TrySendApproveUnsafeAsync(VideoServerId inn, string token, UserIdentity userIdentity,
        IServerPermissions permissions, CancellationToken cancellationToken);

    Task<bool> TrySendRefuseAsync(VideoServerId inn, string token, UserId userId, UserName userName, 
        CancellationToken cancellationToken);

    /// <summary>
    /// The out count is valid only when true is returned.
    /// </summary>
    bool TryGetLicenseApprovedChannelsCount(VideoServerId serverId, out uint licenseApprovedChannels);
}
