/*
 * Builds the per-operation reporter objects that web API code uses to log and collect errors. Each
 * reporter is wired to a logger whose category is the type argument T and to a logging scope that
 * describes the current HTTP request. Every Create method takes the same path: it asks the logger
 * factory for a new logger, then calls BeginWebRequestScope with that logger, the HTTP context
 * captured in the constructor and, optionally, a callback that adds operation identifiers. It then
 * passes the logger, the errors collector, a log level and the scope to the reporter's
 * constructor. The only state shared between calls is the logger factory, the captured HTTP
 * context and the Localization instance, and none of them change after construction.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Localization.Reporters;
using System.Collections.Generic;

namespace TelreRex.Enterprise.Localization
{
    /// <summary>
    /// T only chooses the logger category. Two consumers that inject this factory with different
    /// type arguments get their entries under different categories, even though the reporters are
    /// built the same way.
    /// </summary>
    public class WebApiReportersFactory<T> : ITypedWebApiReportersFactory<T>
    {
        /// <summary>
        /// Source of every logger made here. No logger is cached: each Create call requests a fresh
        /// one, and all of them share T's category.
        /// </summary>
        private readonly ILoggerFactory loggerFactory;

        /// <summary>
        /// The accessor is read only here and is not stored, so whatever context it returns during
        /// construction is the one every later Create call on this instance describes.
        /// </summary>
        public WebApiReportersFactory(ILoggerFactory loggerFactory, IHttpContextAccessor httpContextAccessor)
        {
            this.loggerFactory = loggerFactory;
            // A new Localization per factory instance. It is public for callers, and none of the
            // Create methods here read it.
            Localization = new Reporters.Localization();
            // If no request is active when the factory is built, this stays null, and every scope
            // produced by this instance is then null as well.
            HttpContext = httpContextAccessor.HttpContext;
        }

        public ILocalization Localization { get; }

        private HttpContext HttpContext { get; }

        public ICommonReporter CreateCommonReporter(IErrorsCollector errors)
        {
            // CreateLogger<T> names the category after T's full type name, so all reporters from
            // this instance log under that one category.
            var logger = loggerFactory.CreateLogger<T>();
            // No callback is passed, so the scope holds only the five request values, or is null
            // when there is no HTTP context.
            var scope = BeginWebRequestScope(logger, HttpContext);

            // The level is fixed at Error; this method accepts no caller-chosen level.
            return new CommonReporter(logger, errors, LogLevel.Error, scope);
        }

        public IGuardantErrorReporter CreateGuardantErrorReporter(IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            var scope = BeginWebRequestScope(logger, HttpContext);

            return new GuardantErrorReporter(logger, errors, LogLevel.Error, scope);
        }

        public IRepositoryReporter CreateRepositoryReporter(IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            var scope = BeginWebRequestScope(logger, HttpContext);

            return new RepositoryReporter(logger, errors, LogLevel.Error, scope);
        }

        public IConnectAnalyticsServerReporter CreateConnectAnalyticsServerReporter(ServerAddress address, IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            // The lambda runs synchronously inside BeginWebRequestScope, before the scope opens,
            // and adds Address next to the request values. It never runs when there is no HTTP
            // context.
            var scope = BeginWebRequestScope(logger, HttpContext,
                state => state.Add("Address", address));

            return new ConnectAnalyticsServerReporter(logger, errors, LogLevel.Error, scope);
        }

        public IConfigGroupOperationReporter CreateConfigGroupOperationReporter(ConfigGroupId groupId, IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            // Keyed as GroupId, so entries for any config group operation can be filtered by the
            // same key.
            var scope = BeginWebRequestScope(logger, HttpContext,
                state => state.Add("GroupId", groupId));

            return new ConfigGroupOperationReporter(logger, errors, LogLevel.Error, scope);
        }

        public IAddConfigGroupReporter CreateAddConfigGroupOperationReporter(IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            var scope = BeginWebRequestScope(logger, HttpContext);

            return new AddConfigGroupOperationReporter(logger, errors, LogLevel.Error, scope);
        }

        public IAddRoleEntryReporter CreateAddRoleEntryReporter(ConfigGroupId groupId, RoleId roleId, IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            // Both identifiers go into the one dictionary, giving seven scope entries: the five
            // request values plus GroupId and RoleId.
            var scope = BeginWebRequestScope(logger, HttpContext,
                state =>
                {
                    state.Add("GroupId", groupId);
                    state.Add("RoleId", roleId);
                });

            return new AddRoleEntryReporter(logger, errors, LogLevel.Error, scope);
        }

        public IRoleEntryOperationReporter CreateRoleEntryOperationReporter(ConfigGroupId groupId, RoleId roleId, IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            var scope = BeginWebRequestScope(logger, HttpContext,
                state =>
                {
                    state.Add("GroupId", groupId);
                    state.Add("RoleId", roleId);
                });

            return new RoleEntryOperationReporter(logger, errors, LogLevel.Error, scope);
        }

        public ITriggerOperationReporter CreateTriggerOperationReporter(ConfigGroupId groupId, TriggerId triggerId, IErrorsCollector errors)
        {
            // Same shape as the role entry methods, but the second key is TriggerId, so a trigger
            // and a role entry in the same group stay distinguishable in the logs.
            var logger = loggerFactory.CreateLogger<T>();
            var scope = BeginWebRequestScope(logger, HttpContext,
                state =>
                {
                    state.Add("GroupId", groupId);
                    state.Add("TriggerId", triggerId);
                });

            return new TriggerOperationReporter(logger, errors, LogLevel.Error, scope);
        }

        public IAddTriggerReporter CreateAddTriggerReporter(ConfigGroupId groupId, IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            // Only the group is known for an add, so the scope carries GroupId and no TriggerId.
            var scope = BeginWebRequestScope(logger, HttpContext,
                state => state.Add("GroupId", groupId));

            return new AddTriggerReporter(logger, errors, LogLevel.Error, scope);
        }

        public IRoleOperationReporter CreateRoleOperationReporter(RoleId roleId, IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            var scope = BeginWebRequestScope(logger, HttpContext,
                state => state.Add("RoleId", roleId));

            return new RoleOperationReporter(logger, errors, LogLevel.Error, scope);
        }

        /// <summary>
        /// Unlike most methods here, the caller's logLevel is passed through to the reporter; the
        /// default is Error.
        /// </summary>
        public IRolesOperationReporter CreateRolesOperationReporter(IErrorsCollector errors, LogLevel logLevel = LogLevel.Error)
        {
            var logger = loggerFactory.CreateLogger<T>();
            var scope = BeginWebRequestScope(logger, HttpContext);

            return new RolesOperationReporter(logger, errors, logLevel, scope);
        }

        public ICreateOrUpdateRoleReporter CreateCreateOrUpdateRoleReporter(RoleId? roleId, IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            var scope = BeginWebRequestScope(logger, HttpContext,
                state =>
                {
                    // The role id is nullable. When it is null the key is left out rather than
                    // stored as null, so the scope has five entries instead of six.
                    if (roleId != null)
                        state.Add("RoleId", roleId);
                });

            return new CreateOrUpdateRoleReporter(logger, errors, LogLevel.Error, scope);
        }

        public IServerOperationReporter CreateServerOperationReporter<TServerId>(TServerId serverId, IErrorsCollector errors, LogLevel logLevel = LogLevel.Error)
            where TServerId : IServerId
        {
            var logger = loggerFactory.CreateLogger<T>();
            // When TServerId is a value type, serverId is boxed into the object-valued dictionary
            // under ServerId.
            var scope = BeginWebRequestScope(logger, HttpContext,
                state => state.Add("ServerId", serverId));

            return new ServerOperationReporter<TServerId>(logger, errors, logLevel, scope);
        }

        public IServerLoginReporter CreateServerLoginReporter<TServerId>(TServerId serverId, string serverName, IErrorsCollector errors, LogLevel logLevel = LogLevel.Error)
            where TServerId : IServerId
        {
            var logger = loggerFactory.CreateLogger<T>();
            var scope = BeginWebRequestScope(logger, HttpContext,
                state => state.Add("ServerId", serverId));

            // serverName goes only to the reporter's constructor; the scope records ServerId
            // alone, not the name.
            return new ServerLoginReporter(serverName, logger, errors, logLevel, scope);
        }

        public IServersOperationReporter<TServerId> CreateServersOperationReporter<TServerId>(IErrorsCollector errors, LogLevel logLevel = LogLevel.Error)
            where TServerId : IServerId
        {
            var logger = loggerFactory.CreateLogger<T>();
            // TServerId only types the returned reporter. No id is passed in, so the scope has no
            // ServerId.
            var scope = BeginWebRequestScope(logger, HttpContext);

            return new ServersOperationReporter<TServerId>(logger, errors, logLevel, scope);
        }

        public IServerPermissionsOperationReporter CreateServerPermissionsOperationReporter<TServerId>(TServerId serverId, IErrorsCollector errors, LogLevel logLevel = LogLevel.Error)
            where TServerId : IServerId
        {
            var logger = loggerFactory.CreateLogger<T>();
            var scope = BeginWebRequestScope(logger, HttpContext,
                state => state.Add("ServerId", serverId));

            return new ServerPermissionsOperationReporter<TServerId>(logger, errors, logLevel, scope);
        }

        /// <summary>
        /// This overload also records which user the permission operation concerns, adding UserId
        /// before ServerId.
        /// </summary>
        public IServerPermissionsOperationReporter CreateServerPermissionsOperationReporter<TServerId>(UserId userId, TServerId serverId, IErrorsCollector errors, LogLevel logLevel = LogLevel.Error)
            where TServerId : IServerId
        {
            var logger = loggerFactory.CreateLogger<T>();
            var scope = BeginWebRequestScope(logger, HttpContext,
                state =>
                {
                    state.Add("UserId", userId);
                    state.Add("ServerId", serverId);
                });

            return new ServerPermissionsOperationReporter<TServerId>(logger, errors, logLevel, scope);
        }

        public IServerPermissionsCompositionReporter CreateServerPermissionsCompositionReporter<TServerId>(UserId userId, TServerId serverId, IErrorsCollector errors, LogLevel logLevel = LogLevel.Error)
            where TServerId : IServerId
        {
            var logger = loggerFactory.CreateLogger<T>();
            // Same two keys as the permissions operation overload, but the result is a composition
            // reporter.
            var scope = BeginWebRequestScope(logger, HttpContext,
                state =>
                {
                    state.Add("UserId", userId);
                    state.Add("ServerId", serverId);
                });

            return new ServerPermissionsCompositionReporter<TServerId>(logger, errors, logLevel, scope);
        }

        public IServersPermissionsCompositionReporter<TServerId> CreateServersPermissionsCompositionReporter<TServerId>(IErrorsCollector errors, LogLevel logLevel = LogLevel.Error)
            where TServerId : IServerId
        {
            var logger = loggerFactory.CreateLogger<T>();
            // This method takes no server id, so the scope carries only the request values.
            var scope = BeginWebRequestScope(logger, HttpContext);

            return new ServersPermissionsCompositionReporter<TServerId>(logger, errors, LogLevel.Error, scope);
        }

        public IServersPermissionsOperationReporter<TServerId> CreateServersPermissionsOperationReporter<TServerId>(IErrorsCollector errors, LogLevel logLevel = LogLevel.Error)
            where TServerId : IServerId
        {
            var logger = loggerFactory.CreateLogger<T>();
            // Like the composition variant above, the scope is built without any per-server key.
            var scope = BeginWebRequestScope(logger, HttpContext);

            return new ServersPermissionsOperationReporter<TServerId>(logger, errors, LogLevel.Error, scope);
        }

        public IFileOperationReporter CreateFileOperationReporter(IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            // File operations get no identifying key; the request path in the base scope is the
            // only locator.
            var scope = BeginWebRequestScope(logger, HttpContext);

            return new FileOperationReporter(logger, errors, LogLevel.Error, scope);
        }

        public IToDoListReadOperationReporter CreateToDoListReadOperationReporter(ToDoListId toDoListId, IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            var scope = BeginWebRequestScope(logger, HttpContext,
                state => state.Add("ToDoListId", toDoListId));

            return new ToDoListReadOperationReporter(logger, errors, LogLevel.Error, scope);
        }

        public IToDoListWriteOperationReporter CreateToDoListWriteOperationReporter(ToDoListId? toDoListId, IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            var scope = BeginWebRequestScope(logger, HttpContext,
                toDoListId != null
                    ? state => state.Add("ToDoListId", toDoListId)
                    : null);

            return new ToDoListWriteOperationReporter(logger, errors, LogLevel.Error, scope);
        }

        public IRemoveToDoListReporter CreateRemoveToDoListReporter(ToDoListId toDoListId, IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            var scope = BeginWebRequestScope(logger, HttpContext,
                state => state.Add("ToDoListId", toDoListId));

            return new RemoveToDoListReporter(logger, errors, LogLevel.Error, scope);
        }

        public ISearchAllRolesForUserReporter CreateSearchAllRolesForUserReporter(IErrorsCollector errors, LogLevel logLevel = LogLevel.Error)
        {
            var logger = loggerFactory.CreateLogger<T>();
            // The caller's logLevel is passed through unchanged.
            var scope = BeginWebRequestScope(logger, HttpContext);

            return new SearchAllRolesForUserReporter(logger, errors, logLevel, scope);
        }

        public IServerOperationReporter CreateServerOperationAuditReporter<TServerId>(UserId userId, TServerId serverId, IErrorsCollector errors)
            where TServerId : IServerId
        {
            var logger = loggerFactory.CreateLogger<T>();
            // The audit variant records both the acting user and the server, and returns its
            // reporter through the same IServerOperationReporter interface as
            // CreateServerOperationReporter.
            var scope = BeginWebRequestScope(logger, HttpContext,
                state =>
                {
                    state.Add("UserId", userId);
                    state.Add("ServerId", serverId);
                });

            return new ServerOperationAuditReporter<TServerId>(logger, errors, LogLevel.Error, scope);
        }

        public IAddServerRequestReporter CreateAddServerRequestReporter<TServerId>(TServerId serverId, IErrorsCollector errors)
            where TServerId : IServerId
        {
            var logger = loggerFactory.CreateLogger<T>();
            // ServerId is added even though the returned reporter is not generic over TServerId;
            // the type parameter only lets any IServerId value be accepted.
            var scope = BeginWebRequestScope(logger, HttpContext,
                state => state.Add("ServerId", serverId));

            return new AddServerRequestReporter(logger, errors, LogLevel.Error, scope);
        }

        public IAddConfigurationReporter CreateAddConfigurationReporter<TServerId>(TServerId serverId, IErrorsCollector errors)
            where TServerId : IServerId
        {
            var logger = loggerFactory.CreateLogger<T>();
            var scope = BeginWebRequestScope(logger, HttpContext,
                state => state.Add("ServerId", serverId));

            return new AddConfigurationReporter(logger, errors, LogLevel.Error, scope);
        }

        public IServerConfigurationReporter CreateServerConfigurationReporter<TServerId>(TServerId serverId, IErrorsCollector errors)
            where TServerId : IServerId
        {
            var logger = loggerFactory.CreateLogger<T>();
            var scope = BeginWebRequestScope(logger, HttpContext,
                state => state.Add("ServerId", serverId));

            return new ServerConfigurationReporter(logger, errors, LogLevel.Error, scope);
        }

        public IUserOperationReporter CreateUserOperationReporter(UserId userId, IErrorsCollector errors, LogLevel logLevel = LogLevel.Error)
        {
            var logger = loggerFactory.CreateLogger<T>();
            // C# chooses between this overload and the string one by argument type: a UserId value
            // lands here and is logged as UserId.
            var scope = BeginWebRequestScope(logger, HttpContext,
                state => state.Add("UserId", userId));

            return new UserOperationReporter(logger, errors, logLevel, scope);
        }

        public IUserOperationReporter CreateUserOperationReporter(string userName, IErrorsCollector errors, LogLevel logLevel = LogLevel.Error)
        {
            var logger = loggerFactory.CreateLogger<T>();
            // The name is added only when it is not null. An empty string is not null and is still
            // added under UserName.
            var scope = BeginWebRequestScope(logger, HttpContext,
                state =>
                {
                    if (userName != null)
                        state.Add("UserName", userName);
                });

            return new UserOperationReporter(logger, errors, logLevel, scope);
        }

        public IAuthorizedUserOperationReporter CreateAuthorizedUserOperationReporter(string userName, IErrorsCollector errors, LogLevel logLevel = LogLevel.Error)
        {
            var logger = loggerFactory.CreateLogger<T>();
            // Same UserName handling as the string overload of CreateUserOperationReporter, but
            // the result is an authorized-user reporter.
            var scope = BeginWebRequestScope(logger, HttpContext,
                state =>
                {
                    if (userName != null)
                        state.Add("UserName", userName);
                });

            return new AuthorizedUserOperationReporter(logger, errors, logLevel, scope);
        }

        public IUserLoginReporter CreateUserLoginReporter(string userName, IErrorsCollector errors, LogLevel logLevel = LogLevel.Error)
        {
            var logger = loggerFactory.CreateLogger<T>();
            // With userName null, the scope still identifies the request through the User and
            // UserAddress values from the HTTP context.
            var scope = BeginWebRequestScope(logger, HttpContext,
                state =>
                {
                    if (userName != null)
                        state.Add("UserName", userName);
                });

            return new UserLoginReporter(logger, errors, logLevel, scope);
        }

        public IUserGroupOperationReporter CreateUserGroupOperationReporter(UserGroupId? userGroupId, IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            // UserGroupId is optional, so an operation without a group gets five scope entries and
            // one with a group gets six.
            var scope = BeginWebRequestScope(logger, HttpContext,
                state =>
                {
                    if (userGroupId != null)
                        state.Add("UserGroupId", userGroupId);
                });

            return new UserGroupOperationReporter(logger, errors, LogLevel.Error, scope);
        }

        public IDeleteUserGroupReporter CreateDeleteUserGroupReporter(UserGroupId userGroupId, IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            // Delete requires a group id, so UserGroupId is always present in this scope.
            var scope = BeginWebRequestScope(logger, HttpContext,
                state => state.Add("UserGroupId", userGroupId));

            return new DeleteUserGroupReporter(logger, errors, LogLevel.Error, scope);
        }

        public ICreateOrUpdateUserGroupReporter CreateCreateOrUpdateUserGroupReporter(UserGroupId? userGroupId, IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            // The id is nullable for create; when the group is given, its id is logged.
            var scope = BeginWebRequestScope(logger, HttpContext,
                state =>
                {
                    if (userGroupId != null)
                        state.Add("UserGroupId", userGroupId);
                });

            return new CreateOrUpdateUserGroupReporter(logger, errors, LogLevel.Error, scope);
        }

        public ICreateOrUpdateUserReporter CreateCreateOrUpdateUserReporter(UserId? userId, IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            // Without a user id, only the request values identify the operation.
            var scope = BeginWebRequestScope(logger, HttpContext,
                state =>
                {
                    if (userId != null)
                        state.Add("UserId", userId);
                });

            return new CreateOrUpdateUserReporter(logger, errors, LogLevel.Error, scope);
        }

        public IUsersOperationReporter CreateUsersOperationReporter(IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            var scope = BeginWebRequestScope(logger, HttpContext);

            return new UsersOperationReporter(logger, errors, LogLevel.Error, scope);
        }

        public IMoveUserToGroupReporter CreateMoveUserToGroupReporter(UserId userId, UserGroupId? groupId, IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            // UserId is always added and GroupId only when a target group is given. The GroupId
            // key holds a UserGroupId here, while the config group methods use the same key for a
            // ConfigGroupId, so filtering on GroupId returns both kinds.
            var scope = BeginWebRequestScope(logger, HttpContext,
                state =>
                {
                    state.Add("UserId", userId);

                    if (groupId != null)
                        state.Add("GroupId", groupId);
                });

            return new MoveUserToGroupReporter(logger, errors, LogLevel.Error, scope);
        }

        public IEventsHandlingHistoryReporter CreateEventsHandlingHistoryReporter(IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            var scope = BeginWebRequestScope(logger, HttpContext);

            return new EventsHandlingHistoryReporter(logger, errors, LogLevel.Error, scope);
        }

        public IQueryBuilderReporter CreateQueryBuilderReporter(IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            var scope = BeginWebRequestScope(logger, HttpContext);

            return new QueryBuilderReporter(logger, errors, LogLevel.Error, scope);
        }


        public IServerPropertiesReaderReporter<TServerId> CreateServerPropertiesReaderReporter<TServerId>(IErrorsCollector errors, LogLevel logLevel = LogLevel.Error) where TServerId : IServerId
        {
            var logger = loggerFactory.CreateLogger<T>();
            // The caller's logLevel is passed through; no server id is recorded.
            var scope = BeginWebRequestScope(logger, HttpContext);

            return new ServerPropertiesReaderReporter<TServerId>(logger, errors, logLevel, scope);
        }

        public IChannelReservingConfigReporter CreateChannelReservingConfigReporter(IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            var scope = BeginWebRequestScope(logger, HttpContext);

            return new ChannelReservingConfigReporter(logger, errors, LogLevel.Error, scope);
        }

        public ICreateTokenReporter CreateTokenReporter(IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            // Token creation gets only the request values; the User entry shows who made the
            // request, if anyone is signed in.
            var scope = BeginWebRequestScope(logger, HttpContext);

            return new CreateTokenReporter(logger, errors, LogLevel.Error, scope);
        }

        public ISendApproveReporter CreateSendApproveReporter(UserId userId, VideoServerId serverId, IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            // This method takes the concrete VideoServerId rather than a generic id, and stores it
            // under the same ServerId key as the generic methods.
            var scope = BeginWebRequestScope(logger, HttpContext, state =>
            {
                state.Add("UserId", userId);
                state.Add("ServerId", serverId);
            });

            return new SendApproveReporter(logger, errors, LogLevel.Error, scope);
        }

        public IReportBuilderReporter CreateReportBuilderReporter(IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            // No report parameters are recorded; only the request values are added.
            var scope = BeginWebRequestScope(logger, HttpContext);

            return new ReportBuilderReporter(logger, errors, LogLevel.Error, scope);
        }

        /// <summary>
        /// Returns the handle from logger.BeginScope, or null when there is no HTTP context. The
        /// factory keeps no reference to the handle, so ending the scope is left to the reporter
        /// that receives it or to that reporter's owner.
        /// </summary>
        private static IDisposable BeginWebRequestScope(
            ILogger logger,
            HttpContext httpContext,
            System.Action<Dictionary<string, object>> append = null)
        {
            // Returning early avoids reading Request, User and Connection from a null context,
            // which would throw NullReferenceException. The append callback is not invoked in this
            // case.
            if (httpContext == null) return null;

            var state = new System.Collections.Generic.Dictionary<string, object>
            {
                ["RequestMethod"] = httpContext.Request.Method,
                ["RequestPath"] = httpContext.Request.Path,
                ["User"] = httpContext.User.Identity?.Name ?? string.Empty,
                ["UserAddress"] = $"{httpContext.Connection.RemoteIpAddress}:{httpContext.Connection.RemotePort}",
                ["TraceIdentifier"] = httpContext.TraceIdentifier,
            };

            // append runs after the base keys are filled, so it can only add new names.
            // Dictionary.Add throws ArgumentException on a duplicate key, so a callback that adds
            // "User" or "RequestPath" would make the Create call fail.
            if (append != null)
                append.Invoke(state);

            // The dictionary is valid scope state because it enumerates as string/object pairs.
            // Entries logged while the scope is active in the current async flow can carry these
            // pairs, depending on whether the logging provider records scopes.
            return logger.BeginScope(state);
        }
    }
}
