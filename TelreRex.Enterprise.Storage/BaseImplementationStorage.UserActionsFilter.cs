/*
 * Builds one EF Core predicate over user action rows that selects several kinds of action at once.
 * Each public Include method turns its arguments into a lambda that tests the server id, the row's
 * concrete action type and that type's details. It hands the lambda to Include, which ORs it into
 * the builder's _orExpressions. Or and ParameterReplacer rebind each added lambda to the first
 * lambda's parameter, so the joined predicate keeps one parameter and runs as a single query.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Storage.Entities.UserActions;

namespace TelreRex.Enterprise.Storage;

public abstract partial class BaseImplementationStorage
{
    /// <summary>
    /// The rest of the user actions filter: each Include adds one more kind of action, OR-ed with
    /// the kinds already included, the same way IncludeRealtimeWatching does.
    /// </summary>
    private sealed partial class UserActionsFilterBuilder
    {
        /// <summary>
        /// Matches archive watching on the server whose watched channels share any index with
        /// channels and whose interval overlaps range, ends included. For range 10:00–11:00, an
        /// action from 10:30 to 12:00 passes, since 10:30 &lt;= 11:00 and 12:00 &gt;= 10:00.
        /// </summary>
        public IUserActionsFilterBuilder IncludeArchiveWatching(VideoServerId serverId, IReadOnlyList<uint> channels, TimeRange range)
        {
            // Channel numbers become strings because Details.Video is tested as JSON, where
            // Npgsql's JsonExistAny looks for any of the given strings.
            var channelsIndexes = channels.Select(i => i.ToString()).ToArray();
            return Include(dto =>
                dto.ServerId == serverId.ToString() &&
                dto is WatchedChannelsInArchive &&
                EF.Functions.JsonExistAny(((WatchedChannelsInArchive)dto).Details.Video, channelsIndexes) &&
                ((WatchedChannelsInArchive)dto).Details.Start <= range.End &&
                ((WatchedChannelsInArchive)dto).Details.End >= range.Start);
        }

        /// <summary>
        /// A null state matches the pin whatever state it was switched to, while true or false
        /// keeps only switches to that state.
        /// </summary>
        public IUserActionsFilterBuilder IncludePinsSwitching(VideoServerId serverId, uint channelId, uint pinId, bool? state) =>
            Include(dto =>
                dto.ServerId == serverId.ToString() &&
                dto is SwitchedOutPin &&
                ((SwitchedOutPin)dto).Details.ChannelId == (int)channelId &&
                ((SwitchedOutPin)dto).Details.PinId == (int)pinId &&
                (state == null || ((SwitchedOutPin)dto).Details.State == state));

        public IUserActionsFilterBuilder IncludeExports(VideoServerId serverId, IReadOnlyList<uint> channels, TimeRange range)
        {
            var channelsIndexes = channels.Select(i => i.ToString()).ToArray();
            return Include(dto =>
                dto.ServerId == serverId.ToString() &&
                dto is ExportedChannels &&
                EF.Functions.JsonExistAny(((ExportedChannels)dto).Details.Video, channelsIndexes) &&
                ((ExportedChannels)dto).Details.Start <= range.End &&
                ((ExportedChannels)dto).Details.End >= range.Start);
        }

        public IUserActionsFilterBuilder IncludePtz(VideoServerId serverId, IReadOnlyList<uint> channels)
        {
            var channelsIndexes = channels.Select(i => i.ToString()).ToArray();
            // The indexes stay strings here too, since Contains compares them with the ChannelId
            // stored in the details.
            return Include(dto =>
                dto.ServerId == serverId.ToString() &&
                dto is RotatedCamera &&
                channelsIndexes.Contains(((RotatedCamera)dto).Details.ChannelId));
        }

        public IUserActionsFilterBuilder IncludeEventsRaising(VideoServerId serverId, int eventId) =>
            Include(dto =>
                dto.ServerId == serverId.ToString() &&
                dto is RanEvent &&
                ((RanEvent)dto).Details.EventId == eventId);

        public IUserActionsFilterBuilder IncludeLogsRequests(VideoServerId serverId, TimeRange range) =>
            Include(dto =>
                dto.ServerId == serverId.ToString() &&
                dto is GotServersLog &&
                ((GotServersLog)dto).Details.Start <= range.End &&
                ((GotServersLog)dto).Details.End >= range.Start);

        /// <summary>
        /// A snapshot is a single moment rather than an interval, so it is kept when it lies within
        /// range, both ends included.
        /// </summary>
        public IUserActionsFilterBuilder IncludeSnapshoots(VideoServerId serverId, IReadOnlyList<uint> channels, TimeRange range)
        {
            var channelsIndexes = channels.Select(i => i.ToString()).ToArray();
            return Include(dto =>
                dto.ServerId == serverId.ToString() &&
                dto is TookSnapshoot &&
                channelsIndexes.Contains(((TookSnapshoot)dto).Details.ChannelId) &&
                ((TookSnapshoot)dto).Details.SnapshootTime >= range.Start &&
                ((TookSnapshoot)dto).Details.SnapshootTime <= range.End);
        }

        /// <summary>
        /// The first included predicate is stored as it is, and each later one is ORed onto the
        /// stored one; returning this lets calls be chained.
        /// </summary>
        private UserActionsFilterBuilder Include(Expression<Func<UserActionDTO, bool>> expression)
        {
            _orExpressions = _orExpressions == null
                ? expression
                : Or(_orExpressions, expression);

            return this;
        }

        /// <summary>
        /// Joins two predicates with OR over one parameter, so the result stays translatable.
        /// </summary>
        private static Expression<Func<UserActionDTO, bool>> Or(Expression<Func<UserActionDTO, bool>> left,
            Expression<Func<UserActionDTO, bool>> right)
        {
            var parameter = left.Parameters[0];
            // Without rebinding, the right body would still refer to its own parameter, which the
            // new lambda does not declare, so the expression could be neither compiled nor
            // translated.
            var rightBody = new ParameterReplacer(right.Parameters[0], parameter).Visit(right.Body);
            return Expression.Lambda<Func<UserActionDTO, bool>>(Expression.OrElse(left.Body, rightBody), parameter);
        }

        private sealed class ParameterReplacer(ParameterExpression from, ParameterExpression to) : ExpressionVisitor
        {
            protected override Expression VisitParameter(ParameterExpression node) => node == from ? to : node;
        }
    }
}
