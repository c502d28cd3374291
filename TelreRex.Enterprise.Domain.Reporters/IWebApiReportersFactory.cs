/*
 * Declares the reporter factory for the web API layer, with one method per kind of operation
 * reported on: config groups, role entries, triggers, roles, servers and their permissions, files,
 * to-do lists, users and user groups, tokens, approvals, queries and reports. Unlike the other
 * factories it has no CallerMemberName parameter, and most methods require an IErrorsCollector, so
 * each reporter is created around a collector the caller supplies; some accept a log level that
 * defaults to Error. Server-related methods are generic over TServerId constrained to IServerId,
 * and several return reporters generic in that same id type.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.UsersConfig;
using System.Runtime.CompilerServices;

namespace TelreRex.Enterprise.Domain.Reporters;

public interface IWebApiReportersFactory
{
    /// <summary>
    /// Same localized texts that IHubReportersFactory exposes; the explicit public modifier changes
    /// nothing, as interface members are public by default.
    /// </summary>
    public ILocalization Localization { get; }

    ICommonReporter CreateCommonReporter(IErrorsCollector errors);

    IGuardantErrorReporter CreateGuardantErrorReporter(IErrorsCollector errors);

    IRepositoryReporter CreateRepositoryReporter(IErrorsCollector errors);

    IConnectAnalyticsServerReporter CreateConnectAnalyticsServerReporter(ServerAddress address, IErrorsCollector errors);

    IConfigGroupOperationReporter CreateConfigGroupOperationReporter(ConfigGroupId groupId, IErrorsCollector errors);

    /// <summary>
    /// Takes no ConfigGroupId, unlike CreateConfigGroupOperationReporter.
    /// </summary>
    IAddConfigGroupReporter CreateAddConfigGroupOperationReporter(IErrorsCollector errors);

    /// <summary>
    /// This method and CreateRoleEntryOperationReporter take the same group and role ids and differ
    /// only in the reporter type they return.
    /// </summary>
    IAddRoleEntryReporter CreateAddRoleEntryReporter(ConfigGroupId groupId, RoleId roleId, IErrorsCollector errors);

    IRoleEntryOperationReporter CreateRoleEntryOperationReporter(ConfigGroupId groupId, RoleId roleId, IErrorsCollector errors);

    ITriggerOperationReporter CreateTriggerOperationReporter(ConfigGroupId groupId, TriggerId triggerId, IErrorsCollector errors);

    /// <summary>
    /// Takes the group but no TriggerId, unlike CreateTriggerOperationReporter.
    /// </summary>
    IAddTriggerReporter CreateAddTriggerReporter(ConfigGroupId groupId, IErrorsCollector errors);

    IRoleOperationReporter CreateRoleOperationReporter(RoleId roleId, IErrorsCollector errors);

    /// <summary>
    /// Covers roles in general, so it takes no RoleId.
    /// </summary>
    IRolesOperationReporter CreateRolesOperationReporter(IErrorsCollector errors, LogLevel logLevel = LogLevel.Error);

    /// <summary>
    /// roleId is nullable, so this reporter can be created without a role id.
    /// </summary>
    ICreateOrUpdateRoleReporter CreateCreateOrUpdateRoleReporter(RoleId? roleId, IErrorsCollector errors);

    IServerOperationReporter CreateServerOperationReporter<TServerId>(TServerId serverId, IErrorsCollector errors, LogLevel logLevel = LogLevel.Error) where TServerId : IServerId;

    IServerLoginReporter CreateServerLoginReporter<TServerId>(TServerId serverId, string serverName, IErrorsCollector errors, LogLevel logLevel = LogLevel.Error) where TServerId : IServerId;

    /// <summary>
    /// The returned reporter is generic in the same TServerId, so the server type chosen here
    /// carries into it.
    /// </summary>
    IServersOperationReporter<TServerId> CreateServersOperationReporter<TServerId>(IErrorsCollector errors, LogLevel logLevel = LogLevel.Error) where TServerId : IServerId;

    /// <summary>
    /// This overload has no userId and lets errors be omitted; the overload below adds a UserId and
    /// requires errors.
    /// </summary>
    IServerPermissionsOperationReporter CreateServerPermissionsOperationReporter<TServerId>(TServerId serverId, IErrorsCollector errors = null, LogLevel logLevel = LogLevel.Error) where TServerId : IServerId;

    IServerPermissionsOperationReporter CreateServerPermissionsOperationReporter<TServerId>(UserId userId,
                                                                                            TServerId serverId,
                                                                                            IErrorsCollector errors,
                                                                                            LogLevel logLevel = LogLevel.Error)
        where TServerId : IServerId;

    /// <summary>
    /// Needs a user and a server; the collector and log level may be omitted.
    /// </summary>
    IServerPermissionsCompositionReporter CreateServerPermissionsCompositionReporter<TServerId>(UserId userId,
                                                                                               TServerId serverId,
                                                                                               IErrorsCollector errors = null,
                                                                                               LogLevel logLevel = LogLevel.Error)
        where TServerId : IServerId;

    /// <summary>
    /// Plural counterpart of the composition reporter, typed by the server id and with no single
    /// server or user argument.
    /// </summary>
    IServersPermissionsCompositionReporter<TServerId> CreateServersPermissionsCompositionReporter<TServerId>(IErrorsCollector errors = null, LogLevel logLevel = LogLevel.Error) where TServerId : IServerId;

    /// <summary>
    /// Plural counterpart of the permissions operation reporter; here the collector is required.
    /// </summary>
    IServersPermissionsOperationReporter<TServerId> CreateServersPermissionsOperationReporter<TServerId>(IErrorsCollector errors, LogLevel logLevel = LogLevel.Error) where TServerId : IServerId;

    IFileOperationReporter CreateFileOperationReporter(IErrorsCollector errors);

    IToDoListReadOperationReporter CreateToDoListReadOperationReporter(ToDoListId toDoListId, IErrorsCollector errors);

    IToDoListWriteOperationReporter CreateToDoListWriteOperationReporter(ToDoListId? toDoListId, IErrorsCollector errors);

    IRemoveToDoListReporter CreateRemoveToDoListReporter(ToDoListId toDoListId, IErrorsCollector errors);

    /// <summary>
    /// Takes no user id, unlike the IReportersFactory method of the same name.
    /// </summary>
    ISearchAllRolesForUserReporter CreateSearchAllRolesForUserReporter(IErrorsCollector errors = null, LogLevel logLevel = LogLevel.Error);

    /// <summary>
    /// Returns the same reporter type as CreateServerOperationReporter but also takes a UserId and
    /// accepts no log level.
    /// </summary>
    IServerOperationReporter CreateServerOperationAuditReporter<TServerId>(UserId userId, TServerId serverId, IErrorsCollector errors) where TServerId : IServerId;

    IAddServerRequestReporter CreateAddServerRequestReporter<TServerId>(TServerId serverId, IErrorsCollector errors) where TServerId : IServerId;

    IAddConfigurationReporter CreateAddConfigurationReporter<TServerId>(TServerId serverId, IErrorsCollector errors) where TServerId : IServerId;

    IServerConfigurationReporter CreateServerConfigurationReporter<TServerId>(TServerId serverId, IErrorsCollector errors) where TServerId : IServerId;

    /// <summary>
    /// Overloaded on UserId or a string user name: with a UserId the collector may be omitted, with
    /// a name it is required.
    /// </summary>
    IUserOperationReporter CreateUserOperationReporter(UserId userId, IErrorsCollector errors = null, LogLevel logLevel = LogLevel.Error);

    IUserOperationReporter CreateUserOperationReporter(string userName, IErrorsCollector errors, LogLevel logLevel = LogLevel.Error);

    IAuthorizedUserOperationReporter CreateAuthorizedUserOperationReporter(string userName, IErrorsCollector errors, LogLevel logLevel = LogLevel.Error);

    IUserLoginReporter CreateUserLoginReporter(string userName, IErrorsCollector errors, LogLevel logLevel = LogLevel.Error);

    ICreateOrUpdateUserGroupReporter CreateCreateOrUpdateUserGroupReporter(UserGroupId? userGroupId, IErrorsCollector errors);

    /// <summary>
    /// Both arguments are optional, so this can be called with none.
    /// </summary>
    IUserGroupOperationReporter CreateUserGroupOperationReporter(UserGroupId? userGroupId = null, IErrorsCollector errors = null);

    IDeleteUserGroupReporter CreateDeleteUserGroupReporter(UserGroupId userGroupId, IErrorsCollector errors);

    /// <summary>
    /// Both arguments are optional, as with the user group operation reporter.
    /// </summary>
    ICreateOrUpdateUserReporter CreateCreateOrUpdateUserReporter(UserId? userId = null, IErrorsCollector errors = null);

    IUsersOperationReporter CreateUsersOperationReporter(IErrorsCollector errors);

    /// <summary>
    /// groupId is nullable, so the user can be reported on without a target group id.
    /// </summary>
    IMoveUserToGroupReporter CreateMoveUserToGroupReporter(UserId userId, UserGroupId? groupId, IErrorsCollector errors);

    IEventsHandlingHistoryReporter CreateEventsHandlingHistoryReporter(IErrorsCollector errors);

    IQueryBuilderReporter CreateQueryBuilderReporter(IErrorsCollector errors);

    /// <summary>
    /// Takes only the type parameter, no server id, and returns a reporter typed by it.
    /// </summary>
    IServerPropertiesReaderReporter<TServerId> CreateServerPropertiesReaderReporter<TServerId>(IErrorsCollector errors,
                                                                                               LogLevel logLevel = LogLevel.Error)
        where TServerId : IServerId;

    IChannelReservingConfigReporter CreateChannelReservingConfigReporter(IErrorsCollector errors);

    ICreateTokenReporter CreateTokenReporter(IErrorsCollector errors);

    /// <summary>
    /// Takes a VideoServerId specifically rather than a generic server id.
    /// </summary>
    ISendApproveReporter CreateSendApproveReporter(UserId userId, VideoServerId serverId, IErrorsCollector errors);

    IReportBuilderReporter CreateReportBuilderReporter(IErrorsCollector errors);
}
