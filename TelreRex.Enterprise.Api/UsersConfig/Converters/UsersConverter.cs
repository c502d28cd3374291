/*
 * Builds the API list of connected users by replacing server ids with last-known server titles and
 * user ids with user names. The video, analytics and NVR server configurations are loaded once
 * through a shared reporter, and if any load returns null the whole result is null. Approved users
 * are resolved concurrently, each with its own error reporter. Unauthorized users are appended
 * after them and carry only a name and video servers.
 */
namespace TelreRex.Enterprise.Api.UsersConfig.Converters;

using SDK.Models.PermissionsApi;

internal static class UsersConverter
{
    public static async Task<IReadOnlyList<SDK.API.UsersApi.ConnectedUser>?> TryEnrichOnlineUsersAsync(
        ConnectedUsersInfo connectedUsers,
        IVideoServersConfigurationRepository videoServersRepository,
        IAnalyticsServersConfigurationRepository analyticsServersRepository,
        INvrServersConfigurationRepository nvrServersRepository,
        IUsersRepository usersRepository,
        IErrorsCollector errors,
        IWebApiReportersFactory reportersFactory,
        CancellationToken cancellationToken)
    {
        var (approvedUsers, unauthorizedUsers) = connectedUsers;

        using var repositoryReporter = reportersFactory.CreateRepositoryReporter(errors);
        var videoServers = await videoServersRepository.GetAllAsync(repositoryReporter, cancellationToken);
        var analyticsServers = await analyticsServersRepository.GetAllAsync(repositoryReporter, cancellationToken);
        var nvrServers = await nvrServersRepository.GetAllAsync(repositoryReporter, cancellationToken);

        // Callers must treat null as a failure, not as "no connected users".
        if (videoServers == null || analyticsServers == null || nvrServers == null)
            return null;

        // Task.WhenAll returns results in input order, so the list follows approvedUsers even
        // though the lookups overlap.
        var onlineUsers = (await Task.WhenAll(
                approvedUsers.Select(async info => {
                    using var reporter = reportersFactory.CreateUserOperationReporter(info.UserId, errors);
                    // A failed or missing identity lookup still lists the user, with their id and
                    // an empty name.
                    var userIdentity =
                        await usersRepository.TryGetUserIdentityByIdAsync(info.UserId, reporter, cancellationToken) ??
                        new UserIdentity(info.UserId, UserName.Empty);

                    // An id not found in the loaded configuration yields a description whose title
                    // is null. Each lookup scans the whole server list.
                    var videoServerDescriptions =
                        info.VideoServers.Select(serverId =>
                                new VideoServerDescription(
                                    serverId,
                                    videoServers.FirstOrDefault(x => x.ServerId == serverId)?.LastKnownTitle))
                            .ToList();
                    var analyticsServerDescriptions =
                        info.AnalyticsServers.Select(serverId =>
                                new AnalyticsServerDescription(
                                    serverId,
                                    analyticsServers.FirstOrDefault(x => x.ServerId == serverId)?.LastKnownTitle))
                            .ToList();
                    var nvrServerDescriptions = info.NvrServers
                        .Select(serverId =>
                            new NvrServerDescription(
                                serverId,
                                nvrServers.FirstOrDefault(x => x.ServerId == serverId)?.LastKnownTitle))
                        .ToList();

                    return new SDK.API.UsersApi.ConnectedUser(
                        userIdentity.Id,
                        userIdentity.UserName.Name,
                        videoServerDescriptions,
                        analyticsServerDescriptions,
                        nvrServerDescriptions
                    );
                })))
            .ToList();

        // These users have no identity, so the id is left at its default value and the analytics
        // and NVR lists are empty. The Select is deferred until the Concat below runs.
        var unauthorizedUsersInfo = unauthorizedUsers.Select(info =>
            new SDK.API.UsersApi.ConnectedUser(
                default,
                info.Name,
                info.VideoServers.Select(serverId =>
                        new VideoServerDescription(
                            serverId,
                            videoServers.FirstOrDefault(x => x.ServerId == serverId)?.LastKnownTitle))
                    .ToList(),
                [], []));

        return onlineUsers.Concat(unauthorizedUsersInfo).ToList();
    }
}
