/*
 * Stores user actions reported by servers as database rows, and turns stored rows back into domain
 * actions. Each public WriteAsync overload passes its action type, a matching DTO type and a
 * callback that fills the DTO's type-specific Details to WriteInternal. WriteInternal fills the
 * shared fields, skips writing entirely when the archive depth is zero, and saves through a fresh
 * context. TryConvert works in the opposite direction: it switches on the row's runtime DTO type
 * to rebuild the matching action, and reports rows it cannot read through the reporter.
 * RemoveByServer deletes every row whose stored server id string matches.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Storage.Entities.UserActions;
using NodaTime;

namespace TelreRex.Enterprise.Storage;

public abstract partial class BaseImplementationStorage : IStorage,
                                                          IVideoServersConfigurationRepository,
                                                          IServersConfigurationRepository<VideoServerId, VideoServerConfiguration, VideoServerIdentity>,
                                                          IAnalyticsServersConfigurationRepository,
                                                          IServersConfigurationRepository<AnalyticsServerId, AnalyticsServerConfiguration, AnalyticsServerIdentity>,
                                                          IUsersRepository,
                                                          IRolesRepository,
                                                          IChannelsReservingConfigStorage,
                                                          IChannelsReservingStateStorage,
                                                          IChannelsReservingHistoryStorage,
                                                          IUserActionsRepository,
                                                          IUserActionsWriter,
                                                          IEventsHandlingConfigStorage,
                                                          IEventsHandlingHistoryStorage,
                                                          IEventsHandlingHistoryWriter,
                                                          INvrServersConfigurationRepository,
                                                          IServersConfigurationRepository<NvrServerId, NvrServerConfiguration, NvrServerIdentity>
{
	#region Events

	public event Action<UserIdentity>? UserRemoved;
	public event Action<UserDescription>? UserPropertiesChanged;
	public event Action<UserLocalSecurity>? UserLocalSecurityChanged;

	#endregion

	#region Properties

	// Explicit implementation, so the value is reachable only through IUsersRepository; it is
	// created once per instance with a fixed true flag.
	UserRepositoryCapabilities IUsersRepository.Capabilities { get; } = new(true);

	#endregion

	#region Methods

	// Rows are matched on the string form of serverId, the same form WriteInternal stores in
	// ServerId. ToString must therefore produce the same text at write time and at removal time.
	Task IUserActionsRepository.RemoveByServer(IServerId serverId, IRepositoryReporter reporter,
	                                           CancellationToken cancellationToken = default)
	{
		// Task.Run runs the delete on the thread pool; the same token can cancel both the
		// scheduling and the save.
		return Task.Run(async () =>
		{
			// Each call gets its own context, which is disposed when the lambda ends, after the
			// save has finished.
			using var writeContext = GetContext();
			
			// The query does not run here; RemoveRange enumerates it to load the matching entities
			// and marks each one for deletion.
			var query = writeContext.UserActions.Where(dto => dto.ServerId == serverId.ToString());
			writeContext.UserActions.RemoveRange(query);
		
			// The deletions reach the database only here; if this call is cancelled or fails, no
			// rows are removed.
			await writeContext.SaveChangesAsync(cancellationToken);
		}, cancellationToken);
	}

	public Task WriteAsync(UserFailedToLoginAction action, ICommonReporter reporter,
	                       CancellationToken cancellationToken = default)
	{
		// Login-type actions carry no details, so the callback does nothing and every stored field
		// comes from WriteInternal.
		return WriteInternal<UserFailedToLoginAction, FailedToLogin>(action, (_, _) => {},
		                                                        cancellationToken);
	}

	public Task WriteAsync(UserLoggedInAction action, ICommonReporter reporter,
	                       CancellationToken cancellationToken = default)
	{
		return WriteInternal<UserLoggedInAction, LoggedIn>(action, (_, _) => {}, cancellationToken);
	}

	public Task WriteAsync(UserLoggedOutAction action, ICommonReporter reporter, CancellationToken cancellationToken = default)
	{
		return WriteInternal<UserLoggedOutAction, LoggedOut>(action, (_, _) => {}, cancellationToken);
	}

	public Task WriteAsync(UserWatchedChannelsInRealtimeAction action, ICommonReporter reporter, CancellationToken cancellationToken = default)
	{
		// Video lists every channel index and Audio lists only channels with HasAudio. For
		// example, channel 1 with audio and channel 3 without give Video ["1","3"] and Audio
		// ["1"]. No Start or End is set for realtime viewing.
		return WriteInternal<UserWatchedChannelsInRealtimeAction, WatchedChannelsInRealtime>(action, (a, dto) =>
		{
			var video = a.Channels.Select(c => c.Index.ToString()).ToArray();
			var audio = a.Channels.Where(c => c.HasAudio).Select(c => c.Index.ToString()).ToArray();
			dto.Details = new ChannelsAndRangeDetails
			{
				Video = video,
				Audio = audio
			};
		}, cancellationToken);
	}

	public Task WriteAsync(UserWatchedChannelsInArchiveAction action, ICommonReporter reporter,
	                       CancellationToken cancellationToken = default)
	{
		return WriteInternal<UserWatchedChannelsInArchiveAction, WatchedChannelsInArchive>(action, (a, dto) =>
		{
			var video = a.Channels.Select(c => c.Index.ToString()).ToArray();
			var audio = a.Channels.Where(c => c.HasAudio).Select(c => c.Index.ToString()).ToArray();
			// SpecifyKind only relabels the kind as UTC and does not shift the clock value: 10:00
			// Unspecified stays 10:00, now marked Utc.
			var start = DateTime.SpecifyKind(a.Range.Start, DateTimeKind.Utc);
			var end = DateTime.SpecifyKind(a.Range.End, DateTimeKind.Utc);
			dto.Details = new ChannelsAndRangeDetails
			{
				Start = start,
				End = end,
				Video = video,
				Audio = audio
			};
		}, cancellationToken);
	}

	// Same details shape as archive viewing; TryConvert reads it back with the same TryRestore
	// overload, which also returns the range.
	public Task WriteAsync(UserExportedChannelsAction action, ICommonReporter reporter,
	                       CancellationToken cancellationToken = default)
	{
		return WriteInternal<UserExportedChannelsAction, ExportedChannels>(action, (a, dto) =>
		{
			var video = a.Channels.Select(c => c.Index.ToString()).ToArray();
			var audio = a.Channels.Where(c => c.HasAudio).Select(c => c.Index.ToString()).ToArray();
			var start = DateTime.SpecifyKind(a.Range.Start, DateTimeKind.Utc);
			var end = DateTime.SpecifyKind(a.Range.End, DateTimeKind.Utc);
			dto.Details = new ChannelsAndRangeDetails
			{
				Start = start,
				End = end,
				Video = video,
				Audio = audio
			};
		}, cancellationToken);
	}

	public Task WriteAsync(UserRotatedCameraAction action, ICommonReporter reporter,
	                       CancellationToken cancellationToken = default)
	{
		return WriteInternal<UserRotatedCameraAction, RotatedCamera>(action, (a, dto) =>
		{
			// The channel is stored as text; TryConvert parses it back with uint.TryParse and
			// reports an integrity violation if parsing fails.
			dto.Details = new ChannelDetails
			{
				ChannelId = a.Channel.ToString()
			};
		}, cancellationToken);
	}

	public Task WriteAsync(UserSwitchedOutPinAction action, ICommonReporter reporter,
	                       CancellationToken cancellationToken = default)
	{
		return WriteInternal<UserSwitchedOutPinAction, SwitchedOutPin>(action, (a, dto) =>
		{
			// Channel and pin are stored as int, and TryConvert casts them back to uint when
			// reading.
			dto.Details = new SwitchedOutPinDetails
			{
				ChannelId = (int)a.Channel,
				PinId = (int)a.Pin,
				State = a.State
			};
		}, cancellationToken);
	}

	public Task WriteAsync(UserRanEventAction action, ICommonReporter reporter,
	                       CancellationToken cancellationToken = default)
	{
		return WriteInternal<UserRanEventAction, RanEvent>(action, (a, dto) =>
		{
			dto.Details = new RanEventDetails
			{
				EventId = a.EventId
			};
		}, cancellationToken);
	}

	public Task WriteAsync(UserGotServersLogAction action, ICommonReporter reporter, CancellationToken cancellationToken = default)
	{
		return WriteInternal<UserGotServersLogAction, GotServersLog>(action, (a, dto) =>
		{
			// The range is relabelled as UTC on write; TryConvert rebuilds it through GetDateTime.
			var start = DateTime.SpecifyKind(a.Range.Start, DateTimeKind.Utc);
			var end = DateTime.SpecifyKind(a.Range.End, DateTimeKind.Utc);
			dto.Details = new RangeDetails
			{
				Start = start,
				End = end
			};
		}, cancellationToken);
	}

	public Task WriteAsync(UserTookSnapshotAction action, ICommonReporter reporter, CancellationToken cancellationToken = default)
	{
		return WriteInternal<UserTookSnapshotAction, TookSnapshoot>(action, (a, dto) =>
		{
			dto.Details = new SnapshootDetails
			{
				ChannelId = a.Channel.ToString(),
				SnapshootTime = DateTime.SpecifyKind(a.SnapshotTime, DateTimeKind.Utc),
				Description = a.Description
			};
		}, cancellationToken);
	}

	#endregion

	#region Private methods

	// The new() constraint lets this method build the exact DTO subtype requested, and that stored
	// subtype later decides which case TryConvert takes. Shared fields are filled first and the
	// callback adds Details afterwards. ServerTime comes from the action's timestamp and
	// EnterpriseTime from the local clock at write time; both go through
	// LocalDateTime.FromDateTime, which keeps the clock value and drops the kind.
	private async Task WriteInternal<TAction, TDto>(TAction action, Action<TAction, TDto> appendDetails,
	                                                CancellationToken cancellationToken)
		where TAction : UserAction
		where TDto : UserActionDTO, new()
	{
		if (_userActionsArchiveDepth == TimeSpan.Zero)
		{
			// A zero archive depth means nothing is kept, so the method returns before building a
			// DTO or opening a context.
			return;
		}

		TDto dto = new TDto
		{
			ServerId = action.ServerId.ToString(),
			UserName = action.UserName,
			UserId = action.UserId?.InternalId,
			UserAddress = action.UserAddress,
			ServerTime = NodaTime.LocalDateTime.FromDateTime(action.Timestamp),
			EnterpriseTime = NodaTime.LocalDateTime.FromDateTime(DateTime.Now)
		};
		appendDetails(action, dto);

		await using var writeContext = GetContext();
		await writeContext.UserActions.AddAsync(dto, cancellationToken);
		await writeContext.SaveChangesAsync(cancellationToken);
	}

	// Returns true with a non-null action, or false with null after a violation has been reported;
	// NotNullWhen lets callers rely on this without a null check.
	private static bool TryConvert(UserActionDTO dto, [NotNullWhen(true)] out UserAction? userAction, IRepositoryReporter reporter)
	{
		// Every row must carry an id that parses as a VideoServerId; any other text makes the row
		// unreadable and stops conversion here.
		if (!VideoServerId.TryCreate(dto.ServerId, out VideoServerId videoServerId))
		{
			reporter.DatabaseIntegrityViolated($"'{dto.ServerId}' isn't {nameof(VideoServerId)}");
			userAction = null;
			return false;
		}

		// A null stored user id stays null, so actions without a user round-trip unchanged.
		UserId? userId = dto.UserId is not null ? new UserId(dto.UserId.Value) : null;
		// ServerTime comes back as an Unspecified-kind DateTime, mirroring the kind-less value
		// written from action.Timestamp.
		DateTime timestamp = dto.ServerTime.ToDateTimeUnspecified();

		switch (dto)
		{
			case FailedToLogin:
				userAction = new UserFailedToLoginAction(timestamp, videoServerId, userId, dto.UserName,
				                                         dto.UserAddress);
				return true;
			case LoggedIn:
				userAction = new UserLoggedInAction(timestamp, videoServerId, userId, dto.UserName, dto.UserAddress);
				return true;
			case LoggedOut:
				userAction = new UserLoggedOutAction(timestamp, videoServerId, userId, dto.UserName, dto.UserAddress);
				return true;
			case WatchedChannelsInRealtime watchedInRealtime:
				// This case returns true whatever TryRestore returns; the action gets whatever
				// channel list TryRestore produced.
				TryRestore(watchedInRealtime.Details, out List<ChannelIndexWithAudio>? realtimeChannels);
				userAction = new UserWatchedChannelsInRealtimeAction(timestamp, videoServerId, userId, dto.UserName,
				                                                     dto.UserAddress, realtimeChannels);
				return true;
			case WatchedChannelsInArchive watchedInArchive:
				// The archive overload of TryRestore also yields the range stored in Details.
				TryRestore(watchedInArchive.Details, out List<ChannelIndexWithAudio>? archiveChannels, out var archiveRange);
				userAction = new UserWatchedChannelsInArchiveAction(timestamp, videoServerId, userId, dto.UserName,
				                                                     dto.UserAddress, archiveRange, archiveChannels);
				return true;
			case ExportedChannels exportedChannels:
				TryRestore(exportedChannels.Details, out List<ChannelIndexWithAudio>? exportedChannelList, out var exportedRange);
				userAction = new UserExportedChannelsAction(timestamp, videoServerId, userId, dto.UserName,
				                                                     dto.UserAddress, exportedRange, exportedChannelList);
				return true;
			case RotatedCamera rotatedCamera:
			{
				// Channel ids are stored as text, so "7" parses to 7 while "-1" or non-numeric
				// text fails and makes the row unreadable.
				if (!uint.TryParse(rotatedCamera.Details.ChannelId, out uint channelIdUint))
				{
					reporter.DatabaseIntegrityViolated($"'{rotatedCamera.Details.ChannelId}' isn't channel index");
					userAction = null;
					return false;
				}

				userAction = new UserRotatedCameraAction(timestamp, videoServerId, userId, dto.UserName,
				                                         dto.UserAddress, channelIdUint);
				return true;
			}
			case SwitchedOutPin switchedOutPin:
			{
				SwitchedOutPinDetails details = switchedOutPin.Details;
				// Channel and pin come back through casts from the stored ints; no parsing is
				// needed, so this case cannot fail.
				userAction = new UserSwitchedOutPinAction(timestamp, videoServerId, userId, dto.UserName,
				                                          dto.UserAddress, (uint)details.ChannelId, (uint)details.PinId,
				                                          details.State);
				return true;
			}
			case RanEvent ranEvent:
			{
				userAction = new UserRanEventAction(timestamp, videoServerId, userId, dto.UserName,
				                                    dto.UserAddress, ranEvent.Details.EventId);
				return true;
			}
			case GotServersLog gotServersLog:
			{
				// Start and End are read back through GetDateTime, the counterpart of the UTC
				// relabelling done when writing.
				var range = new TimeRange(GetDateTime(gotServersLog.Details.Start),
				                          GetDateTime(gotServersLog.Details.End));
				userAction = new UserGotServersLogAction(timestamp, videoServerId, userId, dto.UserName,
				                                         dto.UserAddress, range);
				return true;
			}
			case TookSnapshoot snapshoot:
			{
				SnapshootDetails details = snapshoot.Details;
				// Same parse rule as the rotated-camera case: text that does not parse as an
				// unsigned integer is reported and the row is skipped.
				if (!uint.TryParse(details.ChannelId, out uint channelIdUint))
				{
					reporter.DatabaseIntegrityViolated($"'{details.ChannelId}' isn't channel index");
					userAction = null;
					return false;
				}

				userAction = new UserTookSnapshotAction(timestamp, videoServerId, userId, dto.UserName,
				                                         dto.UserAddress, channelIdUint,
				                                         GetDateTime(details.SnapshootTime), details.Description);
				return true;
			}
			// Any DTO subtype without a case above is reported by its type name and not converted.
			default:
				reporter.DatabaseIntegrityViolated(
				                                   $"Can't translate '{dto.GetType().Name}' to {nameof(UserAction)}");
				userAction = null;
				return false;
		}
	}

	#endregion
}
