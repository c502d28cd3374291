/*
 * Applies single-field changes to a stored server configuration (a video or analytics server
 * title, or an NVR password) and raises the matching update event. Each method saves through a
 * short-lived context and then puts the old values back on the in-memory DTO, so that TryConvert
 * builds the previous configuration. The event receives that configuration and a copy with the new
 * value. A missing server is reported through the reporter, and the method returns false.
 */
using Microsoft.EntityFrameworkCore;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Storage.Entities;
using NodaTime;
using NodaTime.Text;

namespace TelreRex.Enterprise.Storage;

public abstract partial class BaseImplementationStorage
{
    /// <summary>
    /// Returns true without saving or raising an event when the title is already current. For
    /// example, a stored title "Gate" with the new title "Gate" stops at the equality check.
    /// </summary>
    protected virtual async Task<bool> TryUpdateVideoServer(VideoServerId serverId, string title,
        IServerConfigurationReporter reporter, CancellationToken cancellationToken)
    {
        ServerConfigurationDTO? serverDTO;
        await using (var context = GetContext()) {
            serverDTO = await context.ServerConfigurations
                .FirstOrDefaultAsync(r => r.InternalId == serverId.ToString(), cancellationToken);

            if (serverDTO == null) {
                reporter.ServerNotFound();
                return false;
            }

            if (serverDTO.LastKnowTitle == title)
                return true;

            var oldTitle = serverDTO.LastKnowTitle;
            serverDTO.LastKnowTitle = title;

            await context.SaveChangesAsync(cancellationToken);
            // The old title is restored after saving so the DTO again describes the state before
            // the change. The context is disposed at the end of this block, so the restore itself
            // is never saved.
            serverDTO.LastKnowTitle = oldTitle;
        }

        // The event fires only when conversion succeeds; a failed conversion still returns true
        // because the new title is already saved.
        if (TryConvert(serverDTO, serverId, reporter, out var serverConfig))
            VideoServerUpdated?.Invoke(serverId, serverConfig, serverConfig with { LastKnownTitle = title });

        return true;
    }

    /// <summary>
    /// Follows the same flow as the video title update, applied to the analytics configuration
    /// table.
    /// </summary>
    protected virtual async Task<bool> TryUpdateAnalyticsServer(AnalyticsServerId serverId, string title, 
        IServerConfigurationReporter reporter, CancellationToken cancellationToken)
    {
        AnalyticsServerConfigurationDTO? serverDTO;
        await using (var context = GetContext()) {
            serverDTO = await context.AnalyticsServerConfigurations
                .FirstOrDefaultAsync(r => r.InternalId == serverId.ToString(), cancellationToken);

            if (serverDTO == null) {
                reporter.ServerNotFound();
                return false;
            }

            if (serverDTO.LastKnowTitle == title)
                return true;

            var oldTitle = serverDTO.LastKnowTitle;
            serverDTO.LastKnowTitle = title;

            await context.SaveChangesAsync(cancellationToken);
            serverDTO.LastKnowTitle = oldTitle;
        }

        if (TryConvert(serverId, serverDTO, reporter, out var serverConfig))
            AnalyticsServerUpdated?.Invoke(serverId, serverConfig, serverConfig with { LastKnownTitle = title });

        return true;
    }

    protected virtual async Task<bool> TryUpdateNvrServerPassword(NvrServerId serverId, string password, 
        IServerConfigurationReporter reporter, CancellationToken cancellationToken)
    {
        // A new salt is drawn on every call, and the password is encrypted before any database
        // access, so an encoding failure returns false with nothing changed.
        var salt = GuardantService.GetRandomIV(reporter);

        if (!GuardantService.TryEncodeString(password, salt, reporter, out var encryptedValue))
            return false;

        NvrServerConfigurationDTO? serverDTO;
        await using (var context = GetContext()) {
            serverDTO = await context.NvrServerConfigurations
                .FirstOrDefaultAsync(r => r.InternalId == serverId.InternalId, cancellationToken);

            if (serverDTO == null) {
                reporter.ServerNotFound();
                return false;
            }

            var oldSalt = serverDTO.Salt;
            var oldPassword = serverDTO.Password;
            var oldMethod = serverDTO.EncryptMethod;
            serverDTO.Salt = salt.Value;
            serverDTO.Password = encryptedValue.Value;
            serverDTO.EncryptMethod = encryptedValue.Method;
            await context.SaveChangesAsync(cancellationToken);
            // The old salt, password and method are put back so that TryConvert produces the
            // configuration as it was before the change.
            serverDTO.Salt = oldSalt;
            serverDTO.Password = oldPassword;
            serverDTO.EncryptMethod = oldMethod;
        }

        if (TryConvert(serverId, serverDTO, reporter, out var serverConfig)) {
            // The new configuration carries the password string passed in, not its encrypted form.
            NvrServerUpdated?.Invoke(serverId, serverConfig, serverConfig with { Password = password });
        }

        return true;
    }
}
