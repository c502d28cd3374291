using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.Servers.Connection;

/// <summary>
/// Users connected now: enterprise users with the servers each one uses, and users known only
/// to a video server.
/// </summary>
public record ConnectedUsersInfo(IReadOnlyList<ApprovedUserInfo> EnterpriseUsers, IReadOnlyList<ServerLocalUserInfo> LocalUsers);

/// <summary>
/// An analytics server after a successful connection.
/// </summary>
public record AnalyticsServerDescription(AnalyticsServerId Id, ServerAddress Address, string Title)
    : ServerDescription<AnalyticsServerId>(Id, Address, Title);
