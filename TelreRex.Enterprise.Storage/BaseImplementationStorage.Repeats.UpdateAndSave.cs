/*
 * Updates stored analytics-server, user and user-group records, with one database context from
 * GetContext disposed at the end of each call. Each method loads one row by id. If the row is
 * missing, it calls the reporter's not-found method and returns false. Otherwise it applies only
 * the supplied values, saves, and raises change events only after a successful save. The user and
 * group updates pass CheckUniqueViolation to SaveChangesAnd, so a uniqueness conflict on save
 * becomes a reporter call and a false result.
 */
using Microsoft.EntityFrameworkCore;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Storage.Entities;

namespace TelreRex.Enterprise.Storage;

public abstract partial class BaseImplementationStorage
    : IStorage,
        IVideoServersConfigurationRepository,
        IAnalyticsServersConfigurationRepository,
        IUsersRepository,
        IRolesRepository,
        IChannelsReservingConfigStorage,
        IChannelsReservingStateStorage,
        IChannelsReservingHistoryStorage,
        IUserActionsRepository,
        IUserActionsWriter,
        IEventsHandlingConfigStorage,
        IEventsHandlingHistoryStorage,
        IEventsHandlingHistoryWriter,
        INvrServersConfigurationRepository
{
    /// <summary>
    /// Returns false only when the server is missing. An unchanged URL or a successful save returns
    /// true, and an event is raised only for an actual change that TryConvert can turn into a
    /// configuration.
    /// </summary>
    async Task<bool> IAnalyticsServersConfigurationRepository.UpdateAndSaveServerUrlAsync(
        AnalyticsServerId serverId,
        ServerAddress newServerAddress,
        IServerConfigurationReporter reporter,
        CancellationToken cancellationToken)
    {
        AnalyticsServerConfigurationDTO? serverConfig;
        string? oldUrl;

        // The context lives in this block so it is disposed before the entity is edited again
        // below and before the event fires.
        await using (var db = GetContext())
        {
            serverConfig = await db.AnalyticsServerConfigurations
                .FirstOrDefaultAsync(r => r.InternalId == serverId.ToString(), cancellationToken);

            if (serverConfig == null)
            {
                reporter.ServerNotFound();
                return false;
            }

            // The stored URL and the new address are compared as strings, so an equal address
            // skips both the save and the event.
            if (serverConfig.Url == newServerAddress.ToString())
            {
                return true;
            }

            oldUrl = serverConfig.Url;
            serverConfig.Url = newServerAddress.ToString();

            await db.SaveChangesAsync(cancellationToken);
        }

        // The old URL is put back on the already-saved entity after the context is gone, so this
        // edit is not written. It lets TryConvert build the previous configuration, and the new
        // configuration is that copy with only Address replaced.
        serverConfig.Url = oldUrl;
        // If conversion fails, the save still stands and true is returned, but no event is raised.
        if (TryConvert(serverId, serverConfig, reporter, out var oldConfiguration))
        {
            AnalyticsServerUpdated?.Invoke(serverId, oldConfiguration, oldConfiguration with {Address = newServerAddress});
        }

        return true;
    }

    async Task<bool> IUsersRepository.UpdateAndSaveUserAsync(
        UserId userId,
        ICreateOrUpdateUserReporter reporter,
        UserPropertiesUpdateRequest userProperties,
        CancellationToken cancellationToken)
    {
        await using var db = GetContext();
        var userDto = db.Users.FirstOrDefault(r => r.Id == userId.InternalId);

        if (userDto == null)
        {
            reporter.UserNotFound();
            return false;
        }

        // isProfileChanged covers login and profile name, while isSecurityChanged covers the local
        // security flags. Together they decide which events fire after the save.
        var isProfileChanged = false;

        userDto.Login =  MethodsHelper.ChangedOrNotValueMethod(ref isProfileChanged, userDto.Login, userProperties.Login?.Name);

        // A password change sets neither flag, so on its own it raises no event.
        if (userProperties.Password != null)
        {
            Hash passwordHash = default;

            // On hash failure this returns before SaveChangesAnd runs, so login edits made above
            // on the tracked entity are never saved.
            if (!GuardantService.TryCalcPasswordHash(userProperties.Password, reporter, ref passwordHash))
            {
                return false;
            }

            userDto.PasswordHash = passwordHash.ToBase64();
            userDto.EncryptMethod = passwordHash.EncryptMethod;
        }

        var isSecurityChanged = false;

        // Without Properties, the profile name and every security flag keep their stored values.
        if (userProperties.Properties != null)
        {
            var localSecurity = userProperties.Properties.LocalSecurity;

            userDto.ProfileName = MethodsHelper.ChangedOrNotNullableValueMethod(ref isProfileChanged, userDto.ProfileName,
                userProperties.Properties.ProfileName);

            userDto.ForbidArchiveExport = MethodsHelper.ChangedOrNotValueMethod(ref isSecurityChanged, userDto.ForbidArchiveExport,
                localSecurity?.ForbidArchiveExport);

            userDto.PutWatermark = MethodsHelper.ChangedOrNotValueMethod(ref isSecurityChanged, userDto.PutWatermark,
                localSecurity?.PutWatermark);

            userDto.ForbidReports = MethodsHelper.ChangedOrNotValueMethod(ref isSecurityChanged, userDto.ForbidReports,
                localSecurity?.ForbidReports);

            userDto.ForbidSettings = MethodsHelper.ChangedOrNotValueMethod(ref isSecurityChanged, userDto.ForbidSettings,
                localSecurity?.ForbidSettings);

            userDto.ForbidSnapshots = MethodsHelper.ChangedOrNotValueMethod(ref isSecurityChanged, userDto.ForbidSnapshots,
                localSecurity?.ForbidSnapshots);
        }

        // The lambda reads userDto.Login when the conflict is reported, so it names the login
        // assigned above. A false result also skips both events.
        if (!await SaveChangesAnd(
                CheckUniqueViolation,
                db,
                () => reporter.LoginAlreadyExists(userDto.Login),
                cancellationToken))
        {
            return false;
        }

        if (isProfileChanged)
        {
            UserPropertiesChanged?.Invoke(userDto.ToUserDescription());
        }

        if (isSecurityChanged)
        {
            UserLocalSecurityChanged?.Invoke(userDto.ToUserLocalSecurity());
        }

        return true;
    }

    async Task<bool> IUsersRepository.UpdateAndSaveUserGroupAsync(
        UserGroupId groupId,
        ICreateOrUpdateUserGroupReporter reporter,
        UserGroupProperties properties,
        CancellationToken cancellationToken)
    {
        await using var db = GetContext();

        var groupDTO = db.Groups.FirstOrDefault(r => r.Id == groupId.InternalId);

        if (groupDTO == null)
        {
            reporter.UserGroupNotFound();
            return false;
        }

        // GroupName is the only property applied, so a null name saves without changing the group.
        if (properties.GroupName != null)
        {
            groupDTO.Name = properties.GroupName;
        }

        if (!await SaveChangesAnd(
                CheckUniqueViolation,
                db,
                () => reporter.UserGroupNameAlreadyExists(groupDTO.Name),
                cancellationToken))
        {
            return false;
        }

        return true;
    }
}
