/*
 * Builds Entity Framework query filters for stored user actions and for event-handling actions. In
 * UserActionsFilterBuilder, each FilterBy call narrows the query with another Where, so those
 * filters are combined with AND. Each Include call adds its predicate to one OR expression, which
 * Request applies on top. HandlingEventsActionFilterBuilder collects DTO types in a set, and a
 * recursive helper turns a span of types into a chain of type tests joined by OrElse. The builder
 * methods return the builder itself so calls can be chained, and Abort sets HasError before
 * handing the reporter to a callback.
 */
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NodaTime;
using TelreRex.Enterprise.Domain;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Servers;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Storage.Entities;
using TelreRex.Enterprise.Storage.Entities.EventsHandling;
using TelreRex.Enterprise.Storage.Entities.UserActions;

namespace TelreRex.Enterprise.Storage;

public abstract partial class BaseImplementationStorage : IStorage
{
    #region Entities

    private sealed partial class UserActionsFilterBuilder : IUserActionsFilterBuilder
    {
        public bool HasError { get; private set; }

        /// <summary>
        /// Builds a new query from the current state on every read, so builder calls made after a
        /// read only affect later reads. If nothing was included, every action kind passes.
        /// </summary>
        public IQueryable<UserActionDTO> Request
        {
            get
            {
                return _orExpressions == null
                    ? _set
                    : _set.Where(_orExpressions);
            }
        }

        public UserActionsFilterBuilder(IQueryable<UserActionDTO> set, IQueryBuilderReporter reporter)
        {
            _set = set;
            _reporter = reporter;
        }

        /// <summary>
        /// The flag is set before the callback runs, so HasError is already true even if the
        /// callback throws.
        /// </summary>
        public void Abort(Action<IQueryBuilderReporter> reportError)
        {
            HasError = true;
            
            reportError.Invoke(_reporter);
        }

        public IUserActionsFilterBuilder FilterByServer(VideoServerId serverId)
        {
            // The stored server id is text, so it is compared with the string form of serverId.
            _set = _set.Where(dto => dto.ServerId == serverId.ToString());

            return this;
        }

        public IUserActionsFilterBuilder FilterByUser(string userName)
        {
            // This is a substring match, so "adm" also matches "admin". Calling it twice keeps
            // only rows that contain both values.
            _set = _set.Where(dto => dto.UserName.Contains(userName));

            return this;
        }

        public IUserActionsFilterBuilder FilterByUser(UserId userId)
        {
            // An exact match on the internal id, unlike the name overload's substring match.
            _set = _set.Where(dto => dto.UserId == userId.InternalId);
            
            return this;
        }

        public IUserActionsFilterBuilder FilterByAddress(string userAddress)
        {
            _set = _set.Where(dto => dto.UserAddress.Contains(userAddress));

            return this;
        }

        public IUserActionsFilterBuilder FilterByStart(DateTime start)
        {
            // The bound is inclusive. LocalDateTime.FromDateTime ignores DateTime.Kind, so UTC and
            // local values with the same wall-clock reading give the same bound.
            _set = _set.Where(dto => dto.ServerTime >= LocalDateTime.FromDateTime(start));

            return this;
        }

        public IUserActionsFilterBuilder FilterByEnd(DateTime end)
        {
            // The bound is inclusive. Together with FilterByStart, it keeps rows where start <=
            // ServerTime <= end.
            _set = _set.Where(dto => dto.ServerTime <= LocalDateTime.FromDateTime(end));

            return this;
        }
        
        public IUserActionsFilterBuilder IncludeLoginFails()
        {
            Expression<Func<UserActionDTO, bool>> expression = dto => dto is FailedToLogin;

            // The first Include call sets the predicate, and later calls OR onto it. For example,
            // IncludeLogins followed by IncludeLogouts keeps logins or logouts.
            _orExpressions = _orExpressions == null
                ? expression
                : Or(_orExpressions, expression);

            return this;
        }

        public IUserActionsFilterBuilder IncludeLogins()
        {
            Expression<Func<UserActionDTO, bool>> expression = dto => dto is LoggedIn;

            _orExpressions = _orExpressions == null
                ? expression
                : Or(_orExpressions, expression);

            return this;
        }

        public IUserActionsFilterBuilder IncludeLogouts()
        {
            Expression<Func<UserActionDTO, bool>> expression = dto => dto is LoggedOut;

            _orExpressions = _orExpressions == null
                ? expression
                : Or(_orExpressions, expression);

            return this;
        }

        public IUserActionsFilterBuilder IncludeRealtimeWatching(VideoServerId serverId, IReadOnlyList<uint> channels)
        {
            // The Npgsql JsonExistAny check takes string values, so the channels [1, 3] become
            // ["1", "3"]. A row matches if Details.Video contains either value as a top-level key
            // or array element.
            var channelsIndexes = channels.Select(i => i.ToString()).ToArray();

            // The cast is needed because Details exists only on the derived type, and the type
            // test before it means only those rows reach the cast.
            Expression<Func<UserActionDTO, bool>> expression =
                dto =>
                    dto.ServerId == serverId.ToString() &&
                    dto is WatchedChannelsInRealtime &&
                    EF.Functions.JsonExistAny(((WatchedChannelsInRealtime)dto).Details.Video, channelsIndexes);

            _orExpressions = _orExpressions == null
                ? expression
                : Or(_orExpressions, expression);
            
            return this;
        }
        
        /// <summary>
        /// Replaced by each FilterBy call, so the Where clauses stack up.
        /// </summary>
        private IQueryable<UserActionDTO> _set;

        private readonly IQueryBuilderReporter _reporter;

        /// <summary>
        /// Stays null until the first Include call, which means no restriction on the action kind.
        /// </summary>
        private Expression<Func<UserActionDTO, bool>>? _orExpressions;
    }
    
    private sealed partial class HandlingEventsActionFilterBuilder : IHandlingEventsActionFilterBuilder
    {
        public IHandlingEventsActionFilterBuilder IncludeFalse()
        {
            // Adding to a HashSet means that including the same type twice stores it once.
            _types.Add(typeof(EventMarkedAsFalseActionDTO));

            return this;
        }

        public IHandlingEventsActionFilterBuilder IncludeDouble()
        {
            _types.Add(typeof(EventMarkedAsDoubleActionDTO));

            return this;
        }

        public IHandlingEventsActionFilterBuilder IncludeCaptured()
        {
            _types.Add(typeof(EventCapturedActionDTO));

            return this;
        }

        public IHandlingEventsActionFilterBuilder IncludeReleased()
        {
            _types.Add(typeof(EventReleasedActionDTO));

            return this;
        }

        public IHandlingEventsActionFilterBuilder IncludeProcess()
        {
            _types.Add(typeof(EventProcessingActionDTO));

            return this;
        }

        public IHandlingEventsActionFilterBuilder IncludeHandled()
        {
            _types.Add(typeof(EventHandledActionDTO));

            return this;
        }

        public IHandlingEventsActionFilterBuilder IncludeReleaseBecauseOfExpired()
        {
            _types.Add(typeof(EventReleasedBecauseOfExpiredActionDTO));

            return this;
        }

        public IHandlingEventsActionFilterBuilder IncludeEscalated()
        {
            _types.Add(typeof(EventEscalatedActionDTO));

            return this;
        }

        /// <summary>
        /// Needs at least two types. For [A, B, C], first is "x is A" and the recursion on [B, C]
        /// gives "x is B || x is C". The result is "x is A || (x is B || x is C)".
        /// </summary>
        private static Expression Or(ParameterExpression parameterExpression, Span<Type> types)
        {
            var first = Expression.TypeIs(parameterExpression, types[0]);

            var second = types.Length == 2
                ? Expression.TypeIs(parameterExpression, types[1])
                : Or(parameterExpression, types[1..]);

            return Expression.OrElse(first, second);
        }

        /// <summary>
        /// Picks the Enumerable.Any overload with a source and a predicate, then closes it over T.
        /// Single throws if there is not exactly one match.
        /// </summary>
        internal static MethodInfo GetAnyMethod<T>()
        {
            return typeof(Enumerable).GetMethods()
                .Single(info => info.Name == "Any" && info.GetParameters().Length == 2)
                .MakeGenericMethod(typeof(T));
        }
        
        /// <summary>
        /// Holds the DTO types chosen by the Include calls.
        /// </summary>
        private readonly HashSet<Type> _types = [];
    }

    #endregion
}
