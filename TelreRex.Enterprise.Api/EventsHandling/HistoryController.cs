/*
 * Serves the HTTP endpoints for reading the history of handled events: one event by id, the
 * triggers that can be filtered on, a filtered list of histories, and the same filtered list as a
 * spreadsheet report. The single-event lookup first tries the handling service's cached
 * description and maps its notifications directly. Otherwise it loads the domain history from
 * storage and converts each action to the SDK types, resolving operator names through a
 * per-request UsersCache. The list and report endpoints share BuildFilter, which turns request
 * fields into calls on the storage's filter builder. Each reporter is created over an ErrorsList,
 * and when a step returns null the endpoint answers with that list's BuildResult().
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.FeatureManagement.Mvc;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.SDK.API.EventsHandlingHistoryApi;
using TelreRex.Enterprise.SDK.API.EventsHandlingHub;
using HandlingEventHistoryBase = TelreRex.Enterprise.SDK.API.EventsHandlingHistoryApi.HandlingEventHistoryBase;
using HistoryActionBase = TelreRex.Enterprise.SDK.API.EventsHandlingHistoryApi.HistoryActionBase;
using EventMarkedAsFalseAction = TelreRex.Enterprise.SDK.API.EventsHandlingHistoryApi.EventMarkedAsFalseAction;
using EventMarkedAsDoubleAction = TelreRex.Enterprise.SDK.API.EventsHandlingHistoryApi.EventMarkedAsDoubleAction;
using EventCapturedAction = TelreRex.Enterprise.SDK.API.EventsHandlingHistoryApi.EventCapturedAction;
using EventReleasedAction = TelreRex.Enterprise.SDK.API.EventsHandlingHistoryApi.EventReleasedAction;
using EventProcessingAction = TelreRex.Enterprise.SDK.API.EventsHandlingHistoryApi.EventProcessingAction;
using EventHandledAction = TelreRex.Enterprise.SDK.API.EventsHandlingHistoryApi.EventHandledAction;
using EventEscalatedAction = TelreRex.Enterprise.SDK.API.EventsHandlingHistoryApi.EventEscalatedAction;
using UserDescription = TelreRex.Enterprise.SDK.API.UsersApi.UserDescription;
namespace TelreRex.Enterprise.Api.EventsHandling {
    /// <summary>
    /// The whole controller is gated by the "EventsHandling" feature flag, and every action
    /// requires Bearer authentication.
    /// </summary>
    [FeatureGate("EventsHandling")]
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [Route("api/eventsHandling/[controller]")]
    [Swashbuckle.AspNetCore.Annotations.SwaggerTag("EventsHandlingConfig")]
    public sealed class HistoryController : ControllerBase {
        readonly IEventsHandlingHistoryStorage _historyStorage;
        readonly IEventsHandlingService _eventsHandlingService;
        readonly IEventsHandlingConfigStorage _configStorage;
        readonly IUsersRepository _usersRepository;
        readonly IEventHandlingReportBuilder _reportBuilder;
        /// <summary>
        /// Injected as the factory typed for this controller but stored through the general factory
        /// interface; every reporter in this class comes from it.
        /// </summary>
        readonly IWebApiReportersFactory _reportersFactory;
        public HistoryController(IEventsHandlingService eventsHandlingService, IEventsHandlingHistoryStorage historyStorage, IEventsHandlingConfigStorage configStorage, IUsersRepository usersRepository, IEventHandlingReportBuilder reportBuilder, ITypedWebApiReportersFactory<HistoryController> reportersFactory) {
            _eventsHandlingService = eventsHandlingService;
            _historyStorage = historyStorage;
            _configStorage = configStorage;
            _usersRepository = usersRepository;
            _reportBuilder = reportBuilder;
            _reportersFactory = reportersFactory;
        }
        /// <summary>
        /// Looks in the service's cache first, so a cached event costs no storage or
        /// user-repository calls; only on a miss does it read storage and convert, resolving
        /// operators one by one.
        /// </summary>
        [HttpGet("{eventId}")]
        public async Task<ActionResult<HandlingEventHistoryBase>> GetEventHistoryAsync(
            HandlingEventId eventId,
            CancellationToken cancellationToken) {
            var errors = new ErrorsList();
            // Not declared with using, so the finally block disposes it on every exit path; it is
            // used only by the cached branch.
            ICommonReporter generalReporter = _reportersFactory.CreateCommonReporter(errors);
            try {
                // Cached notifications already carry UserIdentity values for operators, so the
                // synchronous Convert needs no user lookups.
                if (_eventsHandlingService.TryGetCachedHistory(eventId, out EventFullDescription? cachedHistory)) {
                    return Ok(Convert(cachedHistory, generalReporter));
                }
                // A fresh list per stage means that, if this stage fails, BuildResult reports only
                // this stage's errors.
                errors = new();
                using IEventsHandlingHistoryReporter reporter = _reportersFactory.CreateEventsHandlingHistoryReporter(errors);
                TelreRex.Enterprise.Domain.EventsHandling.HandlingEventHistoryBase? history =
                    await _historyStorage.TryGetEvent(eventId, reporter, cancellationToken);
                // A null history means storage gave up and reported why through the reporter, so
                // the list now holds that cause.
                if (history is null) {
                    return errors.BuildResult();
                }
                errors = new();
                using IUsersOperationReporter userReporter = _reportersFactory.CreateUsersOperationReporter(errors);
                // One cache per request: an operator appearing in several actions of this event is
                // fetched from the repository only once.
                var usersCache = new UsersCache(_usersRepository, userReporter);
                using ICommonReporter innerReporter = _reportersFactory.CreateCommonReporter(errors);
                // TryConvertAsync returns null only when the operation is canceled; unsupported
                // history or action types still produce an Invalid* result, which is returned as
                // Ok.
                HandlingEventHistoryBase? result = await TryConvertAsync(history, usersCache.GetUserAsync, innerReporter, cancellationToken);
                if (result is null) {
                    return errors.BuildResult();
                }
                return Ok(result);
            }
            finally {
                generalReporter?.Dispose();
            }
        }
        /// <summary>
        /// Returns every trigger from the configuration storage so clients can choose values for
        /// GetEventsRequest.Triggers.
        /// </summary>
        [HttpGet("availableTriggers")]
        public async Task<ActionResult<IReadOnlyList<TriggerIdentity>>> GetTriggersAsync(CancellationToken cancellationToken) {
            var errors = new ErrorsList();
            using IRepositoryReporter reporter = _reportersFactory.CreateRepositoryReporter(errors);
            // The negated type pattern also matches null, so a failed storage read becomes an
            // error response built from the reporter's list.
            return await _configStorage.TryGetAllTriggersAsync(reporter, cancellationToken) is not IReadOnlyList<TriggerIdentity> triggers
                ? errors.BuildResult()
                : Ok(triggers);
        }
        /// <summary>
        /// Storage receives the filter as a callback and applies it itself; the results are then
        /// converted one at a time, sharing a single users cache across all histories.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult<IReadOnlyList<HandlingEventHistoryBase>>> GetEventsAsync(
            [FromBody][BindRequired] GetEventsRequest getEventsRequest,
            CancellationToken cancellationToken) {
            var errors = new ErrorsList();
            using IQueryBuilderReporter reporter = _reportersFactory.CreateQueryBuilderReporter(errors);
            // BuildFilter runs inside the storage call on the storage's builder; an unknown action
            // kind aborts the query, and that surfaces here as a null list.
            IReadOnlyList<TelreRex.Enterprise.Domain.EventsHandling.HandlingEventHistoryBase>? getHistory =
                await _historyStorage.TryGetHistoryAsync(
                    builder => BuildFilter(getEventsRequest, builder),
                    reporter,
                    cancellationToken);
            if (getHistory is null) {
                return errors.BuildResult();
            }
            using IUsersOperationReporter userReporter = _reportersFactory.CreateUsersOperationReporter(null);
            var usersCache = new UsersCache(_usersRepository, userReporter);
            IReadOnlyList<HandlingEventHistoryBase>? result;
            {
                // Capacity is preset to the number of histories, the most the loop can add.
                var actions = new List<HandlingEventHistoryBase>(getHistory.Count);
                foreach (TelreRex.Enterprise.Domain.EventsHandling.HandlingEventHistoryBase history in getHistory) {
                    using ICommonReporter innerReporter = _reportersFactory.CreateCommonReporter(null);
                    // A null result, which happens only on cancellation, drops that entry and the
                    // loop moves on instead of failing the whole response.
                    HandlingEventHistoryBase? action = await TryConvertAsync(history, usersCache.GetUserAsync, innerReporter, cancellationToken);
                    if (action != null) {
                        actions.Add(action);
                    }
                }
                result = actions;
            }
            return Ok(result);
        }
        /// <summary>
        /// Uses the same filter as GetEventsAsync but hands the raw domain histories and the user
        /// lookup to the report builder, which produces the file bytes.
        /// </summary>
        [HttpPost]
        [Route("report")]
        public async Task<ActionResult> ReportAsync(
            [FromBody][BindRequired] GetEventsRequest getEventsRequest,
            CancellationToken cancellationToken) {
            var errors = new ErrorsList();
            using IQueryBuilderReporter queryReporter = _reportersFactory.CreateQueryBuilderReporter(errors);
            IReadOnlyList<TelreRex.Enterprise.Domain.EventsHandling.HandlingEventHistoryBase>? getHistory =
                await _historyStorage.TryGetHistoryAsync(
                    builder => BuildFilter(getEventsRequest, builder),
                    queryReporter,
                    cancellationToken);
            if (getHistory is null) {
                return errors.BuildResult();
            }
            using IUsersOperationReporter userOperationReporter = _reportersFactory.CreateUsersOperationReporter(null);
            var usersCache = new UsersCache(_usersRepository, userOperationReporter);
            // A fresh list here means a report-building failure is reported without the query
            // stage's entries.
            errors = new();
            IReportBuilderReporter reporter = _reportersFactory.CreateReportBuilderReporter(errors);
            // The report builder resolves operators itself through the shared cache's
            // GetUserAsync, so the conversion helpers below are not used on this path.
            byte[]? report = await _reportBuilder.CreateReportAsync(
                getHistory,
                usersCache.GetUserAsync,
                reporter,
                cancellationToken
            );
            if (report is null) {
                return errors.BuildResult();
            }
            // The MIME type marks an Office Open XML workbook; the download name is always
            // Report.xlsx.
            return new FileContentResult(report, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet") { FileDownloadName = "Report.xlsx" };
        }

        /// <summary>
        /// Each request field that is set adds one filter and each unset field leaves that
        /// dimension open. For example, Triggers set, Actions = [Captured, Handled] and everything
        /// else null gives FilterByTrigger followed by FilterByAction with IncludeCaptured and
        /// IncludeHandled.
        /// </summary>
        static void BuildFilter(GetEventsRequest getEventsRequest, IHandlingEventsFilterBuilder filterBuilder) {
            if (getEventsRequest.Triggers is not null) {
                filterBuilder.FilterByTrigger(getEventsRequest.Triggers);
            }
            if (getEventsRequest.Actions is not null) {
                // Action kinds are applied inside the builder's callback, one include call per
                // listed kind; repeated kinds just repeat the call.
                filterBuilder.FilterByAction(actionFilterBuilder => {
                    foreach (HandlingEventKind action in getEventsRequest.Actions) {
                        switch (action) {
                            case HandlingEventKind.MarkedAsFalse:
                                actionFilterBuilder.IncludeFalse();
                                break;
                            case HandlingEventKind.MarkedAsDouble:
                                actionFilterBuilder.IncludeDouble();
                                break;
                            case HandlingEventKind.Captured:
                                actionFilterBuilder.IncludeCaptured();
                                break;
                            case HandlingEventKind.Released:
                                actionFilterBuilder.IncludeReleased();
                                break;
                            case HandlingEventKind.Processing:
                                actionFilterBuilder.IncludeProcess();
                                break;
                            case HandlingEventKind.Handled:
                                actionFilterBuilder.IncludeHandled();
                                break;
                            // The Expired kind selects releases caused by expiry.
                            case HandlingEventKind.Expired:
                                actionFilterBuilder.IncludeReleaseBecauseOfExpired();
                                break;
                            case HandlingEventKind.Escalated:
                                actionFilterBuilder.IncludeEscalated();
                                break;
                            // PushedOut adds no include, matching Convert below, which drops
                            // pushed-out notifications. A request listing only PushedOut still
                            // calls FilterByAction, but with nothing included.
                            case HandlingEventKind.PushedOut:
                                break;
                            default:
                                // Reached for values with no named case, such as an integer
                                // outside the enum sent in the body; the builder is aborted with
                                // the offending value, and the query then comes back null.
                                filterBuilder.Abort(reporter =>
                                    reporter.UnsupportedEnumValue(action));
                                break;
                        }
                    }
                });
            }
            // Operator, Start and End are nullable values, so HasValue decides whether each filter
            // applies.
            if (getEventsRequest.Operator.HasValue) {
                filterBuilder.FilterByOperator(getEventsRequest.Operator.Value);
            }
            if (getEventsRequest.Start.HasValue) {
                filterBuilder.FilterByStart(getEventsRequest.Start.Value);
            }
            if (getEventsRequest.End.HasValue) {
                filterBuilder.FilterByEnd(getEventsRequest.End.Value);
            }
            if (getEventsRequest.Message is not null) {
                filterBuilder.FilterByMessage(getEventsRequest.Message);
            }
        }
        /// <summary>
        /// Actions are converted strictly one after another: SelectAwait awaits each before
        /// starting the next, which keeps UsersCache's unsynchronized Dictionary from being used
        /// concurrently. Only analytics-server histories map to a concrete SDK type. Any other
        /// history type is reported and wrapped as InvalidHandlingEventHistory, keeping its
        /// converted actions.
        /// </summary>
        static async ValueTask<HandlingEventHistoryBase?> TryConvertAsync(
            TelreRex.Enterprise.Domain.EventsHandling.HandlingEventHistoryBase history,
            Func<UserId, CancellationToken, ValueTask<UserIdentity>> getUserAsync,
            ICommonReporter reporter,
            CancellationToken cancellationToken) {
            List<HistoryActionBase?> actions;
            try {
                // Every branch of ConvertAsync returns an object, so the list holds no nulls
                // despite its nullable element type; that is what the later actions! relies on.
                actions = await history.Actions.ToAsyncEnumerable()
                    .SelectAwait(async action => await ConvertAsync(action, getUserAsync, reporter, cancellationToken))
                    .ToListAsync(cancellationToken);
            }
            catch (OperationCanceledException) {
                // Cancellation during a user lookup is turned into a reporter call and a null
                // result instead of an exception.
                reporter.OperationCanceled();
                return null;
            }
            // Matches only the exact generic shape with AnalyticsServerId and IAnalyticsEventArgs;
            // histories from other server types fall through to the invalid case.
            if (history is TelreRex.Enterprise.Domain.EventsHandling.HandlingEventHistory<AnalyticsServerId, IAnalyticsEventArgs> analyticsHistory) {
                return new AnalyticsServerHandlingEventHistory(history.Id, history.TimeStamp,
                    Convert(analyticsHistory.ChannelId),
                    analyticsHistory.EventId, analyticsHistory.EventKind,
                    analyticsHistory.EventArgs, history.Trigger, actions!);
            }
            reporter.UnsupportedType(history.GetType());
            return new InvalidHandlingEventHistory(history.Id, history.TimeStamp, history.Trigger, actions!);
        }
        /// <summary>
        /// Each operator-bearing action resolves its operator through getUserAsync and keeps its
        /// timestamp, plus the comment for the kinds that have one. Expired and escalated actions
        /// carry only the timestamp. An unknown action type is reported and replaced by
        /// InvalidEventAction, so one odd action does not drop the whole history.
        /// </summary>
        static async ValueTask<HistoryActionBase?> ConvertAsync(
            TelreRex.Enterprise.Domain.EventsHandling.HistoryActionBase action,
            Func<UserId, CancellationToken, ValueTask<UserIdentity>> getUserAsync,
            ICommonReporter reporter,
            CancellationToken cancellationToken) {
            switch (action) {
                case TelreRex.Enterprise.Domain.EventsHandling.EventMarkedAsFalseAction markedAsFalseAction: {
                        DateTime timestamp = action.TimeStamp;
                        // With UsersCache.GetUserAsync this always yields an identity; an operator
                        // missing from the repository comes back with an empty user name, not an
                        // error.
                        UserIdentity user = await getUserAsync(markedAsFalseAction.Operator, cancellationToken);
                        return new EventMarkedAsFalseAction(timestamp, Convert(user), markedAsFalseAction.OperatorComment);
                    }
                case TelreRex.Enterprise.Domain.EventsHandling.EventMarkedAsDoubleAction markedAsDoubleAction: {
                        DateTime timestamp = action.TimeStamp;
                        UserIdentity user = await getUserAsync(markedAsDoubleAction.Operator, cancellationToken);
                        return new EventMarkedAsDoubleAction(timestamp, Convert(user),
                            markedAsDoubleAction.OperatorComment);
                    }
                case TelreRex.Enterprise.Domain.EventsHandling.EventCapturedAction capturedAction: {
                        DateTime timestamp = action.TimeStamp;
                        UserIdentity user = await getUserAsync(capturedAction.Operator, cancellationToken);
                        return new EventCapturedAction(timestamp, Convert(user));
                    }
                case TelreRex.Enterprise.Domain.EventsHandling.EventReleasedAction releasedAction: {
                        DateTime timestamp = action.TimeStamp;
                        UserIdentity user = await getUserAsync(releasedAction.Operator, cancellationToken);
                        return new EventReleasedAction(timestamp, Convert(user), releasedAction.OperatorComment);
                    }
                case TelreRex.Enterprise.Domain.EventsHandling.EventProcessingAction processingAction: {
                        DateTime timestamp = action.TimeStamp;
                        UserIdentity user = await getUserAsync(processingAction.Operator, cancellationToken);
                        return new EventProcessingAction(timestamp, Convert(user), processingAction.OperatorComment);
                    }
                case TelreRex.Enterprise.Domain.EventsHandling.EventHandledAction handledAction: {
                        DateTime timestamp = action.TimeStamp;
                        UserIdentity user = await getUserAsync(handledAction.Operator, cancellationToken);
                        return new EventHandledAction(timestamp, Convert(user), handledAction.OperatorComment);
                    }
                // The domain's released-because-of-expired action becomes the SDK's
                // EventExpiredAction, the counterpart of the Expired filter kind above.
                case TelreRex.Enterprise.Domain.EventsHandling.EventReleasedBecauseOfExpiredAction _:
                    return new EventExpiredAction(action.TimeStamp);
                case TelreRex.Enterprise.Domain.EventsHandling.EventEscalatedAction _:
                    return new EventEscalatedAction(action.TimeStamp);
                default:
                    reporter.UnsupportedType(action.GetType());
                    return new InvalidEventAction(action.TimeStamp);
            }
        }
        /// <summary>
        /// Maps a cached event description without any awaits, since operators are already resolved
        /// identities. Pushed-out notifications map to null and are filtered out. For example,
        /// notifications [Captured, PushedOut, Handled] give two actions. The source server then
        /// picks the history type: analytics or video server. Any other server id is reported and
        /// produces InvalidHandlingEventHistory.
        /// </summary>
        static HandlingEventHistoryBase Convert(EventFullDescription @event, ICommonReporter reporter) {
            var actions = @event.GetNotifications()
                .Select(notification => {
                    switch (notification) {
                        case EventMarkedAsFalse item:
                            // The cast fixes the lambda's return type as nullable
                            // HistoryActionBase, which lets the pushed-out branch return null.
                            return (HistoryActionBase?)new EventMarkedAsFalseAction(notification.TimeStamp, ConvertUser(item.Operator), item.OperatorComment);
                        case EventMarkedAsDouble item:
                            return new EventMarkedAsDoubleAction(notification.TimeStamp, ConvertUser(item.Operator), item.OperatorComment);
                        case EventCaptured item:
                            return new EventCapturedAction(notification.TimeStamp, ConvertUser(item.Operator));
                        case EventReleased item:
                            return new EventReleasedAction(notification.TimeStamp, ConvertUser(item.Operator), item.OperatorComment);
                        case EventProcessing item:
                            return new EventProcessingAction(notification.TimeStamp, ConvertUser(item.Operator), item.OperatorComment);
                        case EventHandled item:
                            return new EventHandledAction(notification.TimeStamp, ConvertUser(item.Operator), item.OperatorComment);
                        case EventReleasedBecauseOfExpired _:
                            return new EventExpiredAction(notification.TimeStamp);
                        case EventEscalated _:
                            return new EventEscalatedAction(notification.TimeStamp);
                        case EventPushedOut _:
                            return null;
                        default:
                            reporter.UnsupportedType(notification.GetType());
                            return new InvalidEventAction(notification.TimeStamp);
                    }
                })
                .Where(a => a is not null)
                .Cast<HistoryActionBase>()
                .ToList();
            {
                // The channel id is rebuilt from the server id plus Source.ChannelIndex. Unlike
                // TryConvertAsync, this path also handles video servers.
                switch (@event.Source.ServerId) {
                    case AnalyticsServerId analyticsServerId:
                        return new AnalyticsServerHandlingEventHistory(@event.Id, @event.TimeStamp,
                            new AnalyticsServerChannelId(analyticsServerId, @event.Source.ChannelIndex),
                            @event.EventId, @event.EventKind, @event.EventArgs, @event.Trigger,
                            actions);
                    case VideoServerId videoServerId:
                        return new VideoServerHandlingEventHistory(@event.Id, @event.TimeStamp,
                            new VideoServerChannelId(videoServerId, @event.Source.ChannelIndex),
                            @event.EventId, @event.EventKind, @event.EventArgs, @event.Trigger,
                            actions);
                }
            }
            // Reached only when the server id matched neither case above; the actions already
            // converted are kept in the invalid history.
            reporter.UnsupportedType(@event.Source.ServerId.GetType());
            return new InvalidHandlingEventHistory(@event.Id, @event.TimeStamp, @event.Trigger, actions);
        }
        /// <summary>
        /// Copies server id and index into the SDK's analytics channel id.
        /// </summary>
        static AnalyticsServerChannelId Convert(ChannelId<AnalyticsServerId> channel) {
            return new AnalyticsServerChannelId(channel.ServerId, channel.Index);
        }
        /// <summary>
        /// Used by the storage path; ConvertUser below does the same mapping for the cached path.
        /// </summary>
        static UserDescription Convert(UserIdentity userIdentity) {
            return new UserDescription(userIdentity.Id, userIdentity.UserName);
        }
        static UserDescription ConvertUser(UserIdentity user) {
            return new UserDescription(user.Id, user.UserName);
        }
        /// <summary>
        /// Memoizes user lookups for the life of one instance, which each endpoint creates per
        /// request. The Dictionary has no locking, so calls must not overlap; the callers above
        /// await each lookup in turn.
        /// </summary>
        sealed class UsersCache {
            readonly Dictionary<UserId, UserIdentity> _cache;
            IUsersRepository _usersRepository;
            IUsersOperationReporter _reporter;
            public UsersCache(IUsersRepository usersRepository, IUsersOperationReporter reporter) {
                _usersRepository = usersRepository;
                _reporter = reporter;
                _cache = new Dictionary<UserId, UserIdentity>();
            }
            public async ValueTask<UserIdentity> GetUserAsync(UserId userId, CancellationToken cancellationToken) {
                // Only successful lookups were stored, so a hit always carries the repository's
                // user name.
                if (_cache.TryGetValue(userId, out UserIdentity? user)) {
                    return user;
                }
                // The reporter passed to the repository is wrapped together with the requested id.
                TelreRex.Enterprise.Domain.UsersConfig.UserDescription? description =
                    await _usersRepository.TryGetUserByIdAsync(userId, new UserOperationReporterWrapper(userId, _reporter),
                        cancellationToken);
                // Only found users are cached, so an unknown id goes back to the repository every
                // time it is asked for.
                if (description is not null) {
                    user = new(userId, description.UserIdentity.UserName);
                    _cache[userId] = user;
                    return user;
                }
                // A missing user still yields an identity with the requested id and an empty name,
                // so callers never handle null.
                user = new(userId, UserName.Empty);
                return user;
            }
        }
    }
}
