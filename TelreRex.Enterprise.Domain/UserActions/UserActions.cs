/*
 * Records of the actions users took on video servers, as each server logged them. Every concrete
 * action passes the same five fields (time, server, user id, user name, address) to the abstract
 * UserAction and adds only what its kind needs: a channel list, a time range, a single channel
 * index or a value. The kind of action is carried by the record type alone, so code that reads
 * these records tells them apart by type. Record equality takes the runtime type into account, so
 * two actions of different kinds are never equal even when their shared fields match.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UserActions;

/// <summary>
/// One action of a user on a video server, as the server logged it. UserId is null for users the
/// server knows only locally.
/// </summary>
public abstract record UserAction(DateTime Timestamp, VideoServerId ServerId, UserId? UserId, string UserName, string UserAddress);

/// <summary>
/// A channel index and whether its audio was included.
/// </summary>
public record ChannelIndexWithAudio(uint Index, bool HasAudio);

/// <summary>
/// The three login records add nothing to the base, so they differ only by type.
/// </summary>
public record UserFailedToLoginAction(DateTime Timestamp, VideoServerId ServerId, UserId? UserId, string UserName, string UserAddress)
    : UserAction(Timestamp, ServerId, UserId, UserName, UserAddress);

public record UserLoggedInAction(DateTime Timestamp, VideoServerId ServerId, UserId? UserId, string UserName, string UserAddress)
    : UserAction(Timestamp, ServerId, UserId, UserName, UserAddress);

public record UserLoggedOutAction(DateTime Timestamp, VideoServerId ServerId, UserId? UserId, string UserName, string UserAddress)
    : UserAction(Timestamp, ServerId, UserId, UserName, UserAddress);

/// <summary>
/// Live watching has no time range; the archive and export records below add one.
/// </summary>
public record UserWatchedChannelsInRealtimeAction(DateTime Timestamp, VideoServerId ServerId, UserId? UserId, string UserName, string UserAddress,
    IReadOnlyList<ChannelIndexWithAudio> Channels)
    : UserAction(Timestamp, ServerId, UserId, UserName, UserAddress);

public record UserWatchedChannelsInArchiveAction(DateTime Timestamp, VideoServerId ServerId, UserId? UserId, string UserName, string UserAddress,
    TimeRange Range, IReadOnlyList<ChannelIndexWithAudio> Channels)
    : UserAction(Timestamp, ServerId, UserId, UserName, UserAddress);

public record UserExportedChannelsAction(DateTime Timestamp, VideoServerId ServerId, UserId? UserId, string UserName, string UserAddress,
    TimeRange Range, IReadOnlyList<ChannelIndexWithAudio> Channels)
    : UserAction(Timestamp, ServerId, UserId, UserName, UserAddress);

public record UserGotServersLogAction(DateTime Timestamp, VideoServerId ServerId, UserId? UserId, string UserName, string UserAddress,
    TimeRange Range)
    : UserAction(Timestamp, ServerId, UserId, UserName, UserAddress);

/// <summary>
/// Channel is a bare index here, with no audio flag, unlike the channel lists above.
/// </summary>
public record UserTookSnapshotAction(DateTime Timestamp, VideoServerId ServerId, UserId? UserId, string UserName, string UserAddress,
    uint Channel, DateTime SnapshotTime, string Description)
    : UserAction(Timestamp, ServerId, UserId, UserName, UserAddress);

public record UserRotatedCameraAction(DateTime Timestamp, VideoServerId ServerId, UserId? UserId, string UserName, string UserAddress,
    uint Channel)
    : UserAction(Timestamp, ServerId, UserId, UserName, UserAddress);

/// <summary>
/// EventId is a plain int, not one of the Guid-based ids.
/// </summary>
public record UserRanEventAction(DateTime Timestamp, VideoServerId ServerId, UserId? UserId, string UserName, string UserAddress,
    int EventId)
    : UserAction(Timestamp, ServerId, UserId, UserName, UserAddress);

public record UserSwitchedOutPinAction(DateTime Timestamp, VideoServerId ServerId, UserId? UserId, string UserName, string UserAddress,
    uint Channel, uint Pin, bool State)
    : UserAction(Timestamp, ServerId, UserId, UserName, UserAddress);
