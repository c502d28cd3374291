/*
 * Defines the journal of user actions on video servers as a family of polymorphic records for
 * System.Text.Json. UserAction holds the fields every entry shares: time, server, server title,
 * user id, user name and address. Each subtype adds the details of one kind of action. The "$type"
 * property carries the subtype name. A new subtype therefore needs its own JsonDerivedType line on
 * UserAction, or it cannot be serialized through the base type. GetUserActionsRequest filters the
 * journal.
 */
using System.Text.Json.Serialization;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.SDK.API.UserActionsApi;

/// <summary>
/// One entry of the users actions journal of a video server, with the server's title.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(UserFailedToLoginAction), nameof(UserFailedToLoginAction))]
[JsonDerivedType(typeof(UserLoggedInAction), nameof(UserLoggedInAction))]
[JsonDerivedType(typeof(UserLoggedOutAction), nameof(UserLoggedOutAction))]
[JsonDerivedType(typeof(UserWatchedChannelsInRealtimeAction), nameof(UserWatchedChannelsInRealtimeAction))]
[JsonDerivedType(typeof(UserWatchedChannelsInArchiveAction), nameof(UserWatchedChannelsInArchiveAction))]
[JsonDerivedType(typeof(UserExportedChannelsAction), nameof(UserExportedChannelsAction))]
[JsonDerivedType(typeof(UserRotatedCameraAction), nameof(UserRotatedCameraAction))]
[JsonDerivedType(typeof(UserRanEventAction), nameof(UserRanEventAction))]
[JsonDerivedType(typeof(UserSwitchedOutPinAction), nameof(UserSwitchedOutPinAction))]
[JsonDerivedType(typeof(UserGotServersLogAction), nameof(UserGotServersLogAction))]
[JsonDerivedType(typeof(UserTookSnapshootAction), nameof(UserTookSnapshootAction))]
public abstract record UserAction(DateTime Timestamp, VideoServerId ServerId, string? ServerTitle, UserId? UserId, string UserName, string UserAddress);

/// <summary>
/// Channel with its title and whether its sound was on.
/// </summary>
public record ChannelWithAudioDescription(uint Index, string? Title, bool HasAudio);

/// <summary>
/// Carries only the shared fields. UserId is nullable on every entry, so it may be null here, while
/// UserName and UserAddress stay required strings.
/// </summary>
public record UserFailedToLoginAction(DateTime Timestamp, VideoServerId ServerId, string? ServerTitle, UserId? UserId, string UserName, string UserAddress)
    : UserAction(Timestamp, ServerId, ServerTitle, UserId, UserName, UserAddress);

/// <summary>
/// Login and logout add no fields. Only the "$type" discriminator tells them apart, and it comes
/// from nameof, so renaming either record changes the JSON it reads and writes.
/// </summary>
public record UserLoggedInAction(DateTime Timestamp, VideoServerId ServerId, string? ServerTitle, UserId? UserId, string UserName, string UserAddress)
    : UserAction(Timestamp, ServerId, ServerTitle, UserId, UserName, UserAddress);

public record UserLoggedOutAction(DateTime Timestamp, VideoServerId ServerId, string? ServerTitle, UserId? UserId, string UserName, string UserAddress)
    : UserAction(Timestamp, ServerId, ServerTitle, UserId, UserName, UserAddress);

/// <summary>
/// Realtime viewing lists the channels together with their sound state. It has no time range,
/// unlike archive viewing and export below.
/// </summary>
public record UserWatchedChannelsInRealtimeAction(DateTime Timestamp, VideoServerId ServerId, string? ServerTitle, UserId? UserId, string UserName, string UserAddress,
                                                  IReadOnlyList<ChannelWithAudioDescription> Channels)
    : UserAction(Timestamp, ServerId, ServerTitle, UserId, UserName, UserAddress);

/// <summary>
/// Archive viewing and export have the same shape: a TimeRange plus channels with their sound
/// state. Only the discriminator tells them apart.
/// </summary>
public record UserWatchedChannelsInArchiveAction(DateTime Timestamp, VideoServerId ServerId, string? ServerTitle, UserId? UserId, string UserName, string UserAddress,
                                                 TimeRange Range, IReadOnlyList<ChannelWithAudioDescription> Channels)
    : UserAction(Timestamp, ServerId, ServerTitle, UserId, UserName, UserAddress);

public record UserExportedChannelsAction(DateTime Timestamp, VideoServerId ServerId, string? ServerTitle, UserId? UserId, string UserName, string UserAddress,
                                         TimeRange Range, IReadOnlyList<ChannelWithAudioDescription> Channels)
    : UserAction(Timestamp, ServerId, ServerTitle, UserId, UserName, UserAddress);

/// <summary>
/// Channel is a channel index, as Index is in ChannelWithAudioDescription. ChannelTitle is nullable
/// like the other titles.
/// </summary>
public record UserRotatedCameraAction(DateTime Timestamp, VideoServerId ServerId, string? ServerTitle, UserId? UserId, string UserName, string UserAddress,
                                      uint Channel, string? ChannelTitle)
    : UserAction(Timestamp, ServerId, ServerTitle, UserId, UserName, UserAddress);

/// <summary>
/// EventId is a plain int, not an AnalyticsEventId, and EventName is optional.
/// </summary>
public record UserRanEventAction(DateTime Timestamp, VideoServerId ServerId, string? ServerTitle, UserId? UserId, string UserName, string UserAddress,
                                 int EventId, string? EventName)
    : UserAction(Timestamp, ServerId, ServerTitle, UserId, UserName, UserAddress);

/// <summary>
/// Pin and PinName correspond to PinId and Name in ChannelPinDescription. State is a bool, and
/// StateMessage is optional text stored next to it.
/// </summary>
public record UserSwitchedOutPinAction(DateTime Timestamp, VideoServerId ServerId, string? ServerTitle, UserId? UserId, string UserName, string UserAddress,
                                       uint Channel, string? ChannelTitle, uint Pin, string? PinName, bool State, string? StateMessage)
    : UserAction(Timestamp, ServerId, ServerTitle, UserId, UserName, UserAddress);

/// <summary>
/// Getting server logs records only the requested TimeRange and no channels.
/// </summary>
public record UserGotServersLogAction(DateTime Timestamp, VideoServerId ServerId, string? ServerTitle, UserId? UserId, string UserName, string UserAddress,
                                      TimeRange Range)
    : UserAction(Timestamp, ServerId, ServerTitle, UserId, UserName, UserAddress);

/// <summary>
/// SnapshotTime is a DateTime of its own, kept apart from the entry's Timestamp. Description is
/// optional.
/// </summary>
public record UserTookSnapshootAction(DateTime Timestamp, VideoServerId ServerId, string? ServerTitle, UserId? UserId, string UserName, string UserAddress,
                                      uint Channel, string? ChannelTitle, DateTime SnapshotTime, string? Description)
    : UserAction(Timestamp, ServerId, ServerTitle, UserId, UserName, UserAddress);

/// <summary>
/// Journal filter; every criterion left null is not applied.
/// </summary>
public record GetUserActionsRequest(DateTime? Start, DateTime? End, VideoServerId? ServerId, UserId? UserId, string? UserName, string? Address);
