/*
 * Failure callbacks for connecting to an analytics server. Each names the server id and, apart
 * from cancellation, the address. They cover JWT auth, server info, an unparsable id or API
 * version, getting the key, a null auth key and title updates.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.Servers.Connection;

public interface IConnectAnalyticsServerReporter : IDisposable
{
    void OperationCanceled(AnalyticsServerId serverId);

    void JwtAuthError(AnalyticsServerId serverId, ServerAddress serverAddress, string message);

    void GetServerInfoError(AnalyticsServerId serverId, ServerAddress serverAddress, string message);

    void GetServerIdInvalidFormat(AnalyticsServerId serverId, ServerAddress serverAddress, string idString);

    void GetApiVersionInvalidFormat(AnalyticsServerId serverId, ServerAddress serverAddress, string versionString);

    void GetKeyError(AnalyticsServerId serverId, ServerAddress serverAddress, string message);

    void AuthKeyIsNullError(AnalyticsServerId serverId, ServerAddress serverAddress);

    void UpdateTitlesError(AnalyticsServerId serverId, ServerAddress serverAddress, string message);
}
