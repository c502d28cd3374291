/*
 * Maps reserving-channel lists between the domain and API shapes in both directions, one output
 * item per input item and in the same order. The outward direction adds server and channel titles
 * from the cache. The inward direction rebuilds the domain channel id from a server id and a
 * channel index, and copies the priority unchanged.
 */
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Shared;
using API = TelreRex.Enterprise.SDK.API;
using DomainReservingChannelDescription = TelreRex.Enterprise.Domain.Shared.ReservingChannelDescription;

namespace TelreRex.Enterprise.Api.ChannelsReserving;

/// <summary>
/// Reserving channels between the configuration storage and the API.
/// </summary>
internal static class ChannelsReservingConverter
{
    /// <summary>
    /// Adds the server and channel titles from the cache; unknown titles are null.
    /// </summary>
    public static IReadOnlyList<API.ChannelsReservingApi.ReservingChannelDescription> Convert(
        IReadOnlyList<DomainReservingChannelDescription> reservingChannels, ITitlesCache<VideoServerId> titlesCache) =>
        reservingChannels.Select(r => new API.ChannelsReservingApi.ReservingChannelDescription(
                r.Channel.ServerId,
                r.Channel.Index,
                titlesCache.GetServerTitle(r.Channel.ServerId),
                titlesCache.GetChannelTitle(r.Channel),
                r.Priority))
            .ToList();

    /// <summary>
    /// The input list must be non-null; an empty list gives an empty result. For example, a config
    /// with server S, channel index 2 and priority 5 becomes the channel (S, 2) with priority 5.
    /// </summary>
    public static IReadOnlyList<DomainReservingChannelDescription> Convert(
        IReadOnlyList<API.ChannelsReservingApi.ReservingChannelConfig> reservingChannels) =>
        reservingChannels.Select(r => new DomainReservingChannelDescription(
                new VideoServerChannelId(r.ServerId, r.ChannelIndex),
                r.Priority))
            .ToList();
}
