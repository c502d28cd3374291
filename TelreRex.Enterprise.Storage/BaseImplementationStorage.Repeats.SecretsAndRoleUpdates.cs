/*
 * Changes the stored secrets of server configurations and the properties of roles. A video
 * server's password and public key share one Salt column and one EncryptMethod column. Changing
 * either secret therefore decrypts the other with the old values and re-encrypts both under a
 * fresh IV and a common method. Every failure path returns false before SaveChangesAsync, so the
 * row stays untouched. After a successful save, the stored entity is converted back and an update
 * event is raised with a copy that carries the new plain value. Role updates validate each
 * optional field before the context is opened and apply only the fields that were supplied.
 */
using Microsoft.EntityFrameworkCore;
using TelreRex.Enterprise.Domain;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.Drawing;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.EventsMapping;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Channels;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Expressions;
using TelreRex.Enterprise.Storage;
using TelreRex.Enterprise.Storage.Entities;
using System.Runtime.ExceptionServices;

namespace TelreRex.Enterprise.Storage
{
    /// <summary>
    /// Базовая реализация единого хранилища данных.
    /// </summary>
    public abstract partial class BaseImplementationStorage : IStorage,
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
        /// Асинхронно обновляет серверную конфигурацию.
        /// </summary>
        /// <param name="serverId">Идентификатор сервера.</param>
        /// <param name="reporter">Репортер.</param>
        /// <param name="password">Пароль.</param>
        /// <param name="cancellationToken">Токен отмены операции.</param>
        /// <returns>Результат обновления конфигурации</returns>
        public async Task<bool> UpdateAsync(VideoServerId serverId,
                                            IServerConfigurationReporter reporter,
                                            string password,
                                            CancellationToken cancellationToken)
        {
            // A new IV is drawn on every update, and the password is encrypted before any database
            // access. A failed encryption therefore returns false without opening a context.
            var iv = GuardantService.GetRandomIV(reporter);
            if (!GuardantService.TryEncodeString(password, iv, reporter, out var encryptedPassword))
                return false;

            // This is declared outside the using block so that the saved entity can still be
            // converted after the context is disposed.
            ServerConfigurationDTO serverEntity;
            await using (var context = GetContext())
            {
                // The row is matched on the string form of the identifier.
                serverEntity = await context.ServerConfigurations.FirstOrDefaultAsync(r => r.InternalId == serverId.ToString(), cancellationToken);
                if (serverEntity is null)
                {
                    reporter.ServerNotFound();
                    return false;
                }

                // The stored public key was encrypted with the old Salt and the old EncryptMethod.
                // It must be decrypted now, because the Salt is replaced below and the old key
                // could not be decoded afterwards.
                if (!GuardantService.TryDecode(new EncryptedValue<byte[]>(serverEntity.PublicKey, serverEntity.EncryptMethod),
                                               new IV(serverEntity.Salt),
                                               reporter,
                                               out var publicKey))
                    return false;

                // The key is re-encrypted with the new IV and the method the password got, so one
                // Salt and one EncryptMethod describe both fields.
                if (!GuardantService.TryEncode(publicKey, iv, reporter, out var encryptedPublicKey, encryptedPassword.Method))
                    return false;

                // All four columns are assigned together right before the save. An earlier return
                // leaves them all unchanged, so the two secrets never end up under different
                // salts.
                serverEntity.PublicKey = encryptedPublicKey.Value;
                serverEntity.Password = encryptedPassword.Value;
                serverEntity.Salt = iv.Value;
                serverEntity.EncryptMethod = encryptedPassword.Method;
                await context.SaveChangesAsync(cancellationToken);
            }

            // A failed conversion only skips the event; the save has already happened and true is
            // still returned. The event's third argument is a copy of the converted configuration
            // whose Password is the plain string passed to this method.
            if (TryConvert(serverEntity, serverId, reporter, out var configuration))
                VideoServerUpdated?.Invoke(serverId, configuration, configuration with { Password = password });

            return true;
        }

        /// <summary>
        /// Асинхронно обновляет серверную конфигурацию.
        /// </summary>
        /// <param name="serverId">Идентификатор сервера.</param>
        /// <param name="reporter">Репортер.</param>
        /// <param name="publicKey">Новый публичный ключ шифрования пароля учетных данных сервера.</param>
        /// <param name="cancellationToken">Токен отмены операции.</param>
        /// <returns>Результат обновления конфигурации</returns>
        public async Task<bool> UpdateAsync(VideoServerId serverId,
                                            IServerConfigurationReporter reporter,
                                            byte[] publicKey,
                                            CancellationToken cancellationToken)
        {
            // This mirrors the password overload. Here the public key is encrypted first, and
            // TryEncode picks the method that the password must then follow.
            var iv = GuardantService.GetRandomIV(reporter);
            if (!GuardantService.TryEncode(publicKey, iv, reporter, out var encryptedPublicKey))
                return false;

            ServerConfigurationDTO serverEntity;
            await using (var context = GetContext())
            {
                serverEntity = await context.ServerConfigurations.FirstOrDefaultAsync(r => r.InternalId == serverId.ToString(), cancellationToken);
                if (serverEntity is null)
                {
                    reporter.ServerNotFound();
                    return false;
                }

                // The current password is recovered with the stored Salt and EncryptMethod, which
                // are about to be overwritten.
                if (!GuardantService.TryDecodeString(new EncryptedValue<string>(serverEntity.Password, serverEntity.EncryptMethod),
                                                     new IV(serverEntity.Salt),
                                                     reporter,
                                                     out var password))
                    return false;

                // Passing encryptedPublicKey.Method makes the password use the same method as the
                // new key, because the row stores only one EncryptMethod.
                if (!GuardantService.TryEncodeString(password, iv, reporter, out var encryptedPassword, encryptedPublicKey.Method))
                    return false;

                serverEntity.PublicKey = encryptedPublicKey.Value;
                serverEntity.Password = encryptedPassword.Value;
                serverEntity.Salt = iv.Value;
                // The method is taken from the key, which equals the password's method because of
                // the argument passed when re-encrypting the password.
                serverEntity.EncryptMethod = encryptedPublicKey.Method;
                await context.SaveChangesAsync(cancellationToken);
            }

            // The event copy carries the raw key bytes given by the caller in PublicKey.
            if (TryConvert(serverEntity, serverId, reporter, out var configuration))
                VideoServerUpdated?.Invoke(serverId, configuration, configuration with { PublicKey = publicKey });

            return true;
        }

        /// <summary>
        /// Асинхронно обновляет серверную конфигурацию.
        /// </summary>
        /// <param name="serverId">Идентификатор сервера.</param>
        /// <param name="reporter">Репортер.</param>
        /// <param name="password">Пароль.</param>
        /// <param name="cancellationToken">Токен отмены операции.</param>
        /// <returns>Результат обновления конфигурации</returns>
        public async Task<bool> UpdateAsync(AnalyticsServerId serverId,
                                            IServerConfigurationReporter reporter,
                                            string password,
                                            CancellationToken cancellationToken)
        {

            // An analytics server stores only the password under its Salt, so no other field has
            // to be decrypted and re-encrypted here.
            var iv = GuardantService.GetRandomIV(reporter);
            if (!GuardantService.TryEncodeString(password, iv, reporter, out var encryptedPassword))
                return false;

            AnalyticsServerConfigurationDTO serverEntity;
            await using (var context = GetContext())
            {
                serverEntity = await context.AnalyticsServerConfigurations.FirstOrDefaultAsync(r => r.InternalId == serverId.ToString(), cancellationToken);
                if (serverEntity is null)
                {
                    reporter.ServerNotFound();
                    return false;
                }

                // Salt, Password and EncryptMethod are replaced together, so the stored password
                // stays decodable with the stored salt.
                serverEntity.Salt = iv.Value;
                serverEntity.Password = encryptedPassword.Value;
                serverEntity.EncryptMethod = encryptedPassword.Method;
                await context.SaveChangesAsync(cancellationToken);
            }

            // This overload of TryConvert takes the identifier first and builds an analytics
            // configuration. The event copy substitutes the plain password, as in the video server
            // overloads.
            if (TryConvert(serverId, serverEntity, reporter, out var configuration))
                AnalyticsServerUpdated?.Invoke(serverId, configuration, configuration with{ Password = password });

            return true;
        }

        /// <summary>
        /// Асинхронно обновляет данные роли.
        /// </summary>
        /// <param name="id">Идентификатор роли.</param>
        /// <param name="reporter">Репортер.</param>
        /// <param name="properties">Свойства для обновления.</param>
        /// <param name="cancellationToken">Токен отмены операции.</param>
        /// <returns>Результат обновления данных роли</returns>
        public async Task<bool> UpdateAsync(RoleId id,
                                            ICreateOrUpdateRoleReporter reporter,
                                            RolePropertiesUpdateRequest properties,
                                            CancellationToken cancellationToken)
        {
            // A null description or local-security value later means the field is left as stored.
            var (isAdmin, description, locals, valid) = (false, null as RoleDescription, null as RoleLocalSecurity, false);
            // The description is validated before any database work. An invalid value is reported
            // through the reporter and returns false.
            if (properties.Description is not null)
                if (!RoleDescription.TryCreate(properties.Description, reporter, out description))
                    return false;

            // Local security is validated the same way. Both checks finish before the context is
            // created.
            if (properties.LocalSecurity is not null)
                if (!RoleLocalSecurity.TryCreate(properties.LocalSecurity, reporter, out locals))
                    return false;

            using var context = GetContext();
            try
            {
                var roleEntity = await context.Roles.FirstOrDefaultAsync(r => r.Id == id.Value, cancellationToken);
                if (roleEntity is null)
                {
                    // The missing identifier is passed to the reporter, and the method returns
                    // false without saving.
                    reporter.RoleNotFound(id);
                    return false;
                }

                if (description is not null)
                    roleEntity.Description = description.Value.Value;

                // A null IsAdmin keeps the current flag. A value, including false, overwrites it.
                if (properties.IsAdmin is not null) roleEntity.IsAdmin = properties.IsAdmin.Value;

                // A supplied local-security value replaces the rights and all three id lists
                // together. For example, two event sources become a two-element array of their Id
                // values. An empty list clears that column to an empty array.
                if (locals is not null)
                {
                    roleEntity.LocalRights = locals.Value.Value;
                    roleEntity.LocalRightsByEventSources = locals.Value.ByEventSources.Select(r => r.Id.Value).ToArray();
                    roleEntity.LocalRightsByImageSources = locals.Value.ByImageSources.Select(r => r.Id.Value).ToArray();
                    roleEntity.LocalRightsBySounds = locals.Value.BySounds.Select(r => r.Id.Value).ToArray();
                }

                // The entity is validated before saving. If validation fails, the method returns
                // false and SaveChangesAsync is not reached, so no change is written.
                if (!await context.TryUpdateUsingValidationAsync(roleEntity, cancellationToken)) return false;
                await context.SaveChangesAsync(cancellationToken);
            }

            finally { await context.DisposeAsync(); }

            // True is reached only after a save with no exception. A cancelled token or a database
            // error propagates out of the method instead of producing false.
            return true;
        }
    }
}
