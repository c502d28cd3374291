/*
 * Declares the general reporter factory for domain services: watcher loggers for video servers,
 * analytics servers and connected users, a channel-reserving switch logger and an LDAP logger,
 * plus reporters scoped to a user, role, user group, server, repository, channel settings or
 * configuration. The Create*Reporter methods share one tail of optional parameters: an error
 * collector that may be null, a log level defaulting to Error, and the caller's member name
 * supplied by CallerMemberName. IReportersFactoryFactory.Create<T> returns instances of this
 * interface.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using System.Runtime.CompilerServices;

namespace TelreRex.Enterprise.Domain.Reporters;

public interface IReportersFactory
{
    /// <summary>
    /// Takes a function from server id to collector instead of one collector, so errors can be
    /// routed to a collector chosen per VideoServerId rather than a single shared one.
    /// </summary>
    IVideoServersWatcherLogger CreateVideoServersWatcherLogger(Func<VideoServerId, IErrorsCollector> getOrCreateFor);

    /// <summary>
    /// Same shape as the video servers watcher, but the function is keyed by AnalyticsServerId.
    /// </summary>
    IAnalyticsServersWatcherLogger CreateAnalyticsServersWatcherLogger(Func<AnalyticsServerId, IErrorsCollector> getOrCreateFor);

    /// <summary>
    /// Bound to one reserved channel, whose ChannelId is parameterized with VideoServerId.
    /// </summary>
    IChannelsReservingSwitchOperationLogger CreateChannelsReservingSwitchOperationLogger(ChannelId<VideoServerId> reservedChannel);

    /// <summary>
    /// Scoped to a single video server rather than taking a collector lookup like the watchers
    /// above.
    /// </summary>
    IConnectedUsersWatcherLogger CreateConnectedUsersWatcherLogger(VideoServerId serverId);

    ILdapLogger CreateLdapLogger();

    /// <summary>
    /// errors defaults to null, so callers that gather no errors can omit it; leave method unset so
    /// the compiler supplies the caller's name, e.g. a call made inside SaveAsync passes
    /// "SaveAsync".
    /// </summary>
    ICommonReporter CreateCommonReporter(IErrorsCollector? errors = null,
                                         LogLevel logLevel = LogLevel.Error,
                                         [CallerMemberName] string method = "");

    IRepositoryReporter CreateRepositoryReporter(IErrorsCollector? errors = null,
                                                 LogLevel logLevel = LogLevel.Error,
                                                 [CallerMemberName] string method = "");

    IGuardantErrorReporter CreateGuardantErrorReporter(IErrorsCollector? errors = null,
                                                       LogLevel logLevel = LogLevel.Error,
                                                       [CallerMemberName] string method = "");

    ISearchAllRolesForUserReporter CreateSearchAllRolesForUserReporter(UserId userId,
                                                                       IErrorsCollector? errors = null,
                                                                       LogLevel logLevel = LogLevel.Error,
                                                                       [CallerMemberName] string method = "");

    /// <summary>
    /// Generic over the id type, so one method serves any IServerId implementation.
    /// </summary>
    IServerOperationReporter CreateServerOperationReporter<TId>(TId serverId,
                                                                IErrorsCollector? errors = null,
                                                                LogLevel logLevel = LogLevel.Error,
                                                                [CallerMemberName] string method = "") where TId : IServerId;

    IServerConfigurationReporter CreateServerConfigurationReporter(IErrorsCollector? errors = null,
                                                                   LogLevel logLevel = LogLevel.Error,
                                                                   [CallerMemberName] string method = "");

    IChannelReservingReporter CreateChannelReservingReporter(IErrorsCollector? errors = null,
                                                             LogLevel logLevel = LogLevel.Error,
                                                             [CallerMemberName] string method = "");

    IChannelSettingsReaderWriterReporter CreateChannelSettingsReaderWriterReporter(IErrorsCollector? errors = null,
                                                                                   LogLevel logLevel = LogLevel.Error,
                                                                                   [CallerMemberName] string method = "");

    /// <summary>
    /// Identifies the user by UserName, whereas the event-handling factory's method takes a UserId.
    /// </summary>
    IUserOperationReporter CreateUserOperationReporter(UserName userName,
                                                       IErrorsCollector? errors = null,
                                                       LogLevel logLevel = LogLevel.Error,
                                                       [CallerMemberName] string method = "");

    /// <summary>
    /// Scoped to one role; same optional tail as the other reporter methods.
    /// </summary>
    ISearchAllUsersForRoleReporter CreateSearchAllUsersForRoleReporter(RoleId roleId,
                                                                       IErrorsCollector? errors = null,
                                                                       LogLevel logLevel = LogLevel.Error,
                                                                       [CallerMemberName] string method = "");

    /// <summary>
    /// The group is identified by a plain string name rather than a typed id.
    /// </summary>
    IUserGroupOperationReporter CreateUserGroupOperationReporter(string userGroupName,
                                                                 IErrorsCollector? errors = null,
                                                                 LogLevel logLevel = LogLevel.Error,
                                                                 [CallerMemberName] string method = "");

    /// <summary>
    /// Generic like CreateServerOperationReporter, but scoped to composing a server's permissions.
    /// </summary>
    IServerPermissionsCompositionReporter CreateServerPermissionsCompositionReporter<TServerId>(TServerId serverId,
                                                                                               IErrorsCollector? errors = null,
                                                                                               LogLevel logLevel = LogLevel.Error,
                                                                                               [CallerMemberName] string method = "")
        where TServerId : IServerId;
}
