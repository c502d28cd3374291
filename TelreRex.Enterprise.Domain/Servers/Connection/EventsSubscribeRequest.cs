/*
 * Collects, per channel index, the set of analytics event kinds to subscribe to, and compares
 * requests by content. Add builds the map, EnumerateChannelsRequests hands the sets out as
 * read-only views, and both equality and hashing sort channel keys, so insertion order does not
 * matter.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.Servers.Connection;

public sealed class EventsSubscribeRequest : IEquatable<EventsSubscribeRequest> {
    private readonly IDictionary<uint, HashSet<AnalyticsEventKind>> _channels = new Dictionary<uint, HashSet<AnalyticsEventKind>>();

    public void Add(uint channelIndex, AnalyticsEventKind eventKind) {
        // Creates a channel's set on first use; a repeated kind is stored once.
        if (!_channels.TryGetValue(channelIndex, out var eventList)) {
            eventList = new HashSet<AnalyticsEventKind>();
            _channels[channelIndex] = eventList;
        }

        eventList.Add(eventKind);
    }

    /// <summary>
    /// The sets are cast, not copied, so later Add calls show through.
    /// </summary>
    public IEnumerable<(uint, IReadOnlySet<AnalyticsEventKind>)> EnumerateChannelsRequests() =>
        _channels.Select(item => (item.Key, (IReadOnlySet<AnalyticsEventKind>)item.Value));

    public bool Equals(EventsSubscribeRequest? other) {
        if (other == null) return false;
        if (ReferenceEquals(this, other)) return true;

        var orderedKeys = _channels.Keys.Order();
        var otherOrderedKeys = other._channels.Keys.Order();
        // The keys are compared first, so indexing into other cannot miss a key.
        return orderedKeys.SequenceEqual(otherOrderedKeys)
            && _channels.All(pair => pair.Value.SetEquals(other._channels[pair.Key]));
    }

    public override bool Equals(object? obj) => Equals(obj as EventsSubscribeRequest);

    /// <summary>
    /// Keys and kinds are sorted before folding, so equal requests get equal hashes.
    /// </summary>
    public override int GetHashCode() =>
        _channels.OrderBy(pair => pair.Key).Aggregate(17, (accumulator, pair) =>
            (accumulator * 397) ^ pair.Value.Order().Aggregate(pair.Key.GetHashCode(), (acc, value) => (acc * 397) ^ value.GetHashCode()));
}
