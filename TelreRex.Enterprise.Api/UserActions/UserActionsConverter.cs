/*
 * Converts domain user-action records into SDK user-action objects and adds display names taken
 * from two caches: the server title, channel titles, user-event names, and out-pin names and
 * on/off messages. ConvertOrNull picks the output type by matching the runtime type of the action
 * and copies the shared fields into every result. Only the event-name lookup awaits. All other
 * lookups are synchronous cache reads. A failed lookup gives a null name rather than an error.
 * Missing events and missing out-pins are also reported through the reporter that is passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.SDK.API.UserActionsApi;

namespace TelreRex.Enterprise.Api.UserActions {

	/// <summary>
	/// Holds no state of its own apart from the two caches, so each conversion depends only on its
	/// arguments and the cache contents.
	/// </summary>
	internal class UserActionsConverter {
		private readonly ITitlesCache<VideoServerId> _titlesCache;
		private readonly IVideoServersComponentsDescriptionsCache _componentsDescriptionsCache;

		public UserActionsConverter( ITitlesCache<VideoServerId> titlesCache, IVideoServersComponentsDescriptionsCache componentsDescriptionsCache ) {
			_titlesCache = titlesCache;
			_componentsDescriptionsCache = componentsDescriptionsCache;
		}

		/// <summary>
		/// The server title is read before the type match, so the lookup also runs for action types
		/// that end up returning null.
		/// </summary>
		public async ValueTask<UserAction> ConvertOrNull( Domain.UserActions.UserAction action, IServerPropertiesReaderReporter<VideoServerId> reporter, CancellationToken cancellationToken ) {
			string serverTitle = _titlesCache.GetServerTitle( action.ServerId );

			switch ( action ) {
			case Domain.UserActions.UserFailedToLoginAction: return new UserFailedToLoginAction( action.Timestamp, action.ServerId, serverTitle, action.UserId, action.UserName, action.UserAddress );
			case Domain.UserActions.UserLoggedInAction: return new UserLoggedInAction( action.Timestamp, action.ServerId, serverTitle, action.UserId, action.UserName, action.UserAddress );
			case Domain.UserActions.UserLoggedOutAction: return new UserLoggedOutAction( action.Timestamp, action.ServerId, serverTitle, action.UserId, action.UserName, action.UserAddress );
			// Realtime, archive and export actions differ only in their extra data. The Range is
			// passed through unchanged, and each channel list is rebuilt with titles by
			// ConvertChannels.
			case Domain.UserActions.UserWatchedChannelsInRealtimeAction realtime: return new UserWatchedChannelsInRealtimeAction( action.Timestamp, action.ServerId, serverTitle, action.UserId, action.UserName, action.UserAddress, ConvertChannels( action.ServerId, realtime.Channels ) );
			case Domain.UserActions.UserWatchedChannelsInArchiveAction archive: return new UserWatchedChannelsInArchiveAction( action.Timestamp, action.ServerId, serverTitle, action.UserId, action.UserName, action.UserAddress, archive.Range, ConvertChannels( action.ServerId, archive.Channels ) );
			case Domain.UserActions.UserExportedChannelsAction export: return new UserExportedChannelsAction( action.Timestamp, action.ServerId, serverTitle, action.UserId, action.UserName, action.UserAddress, export.Range, ConvertChannels( action.ServerId, export.Channels ) );
			case Domain.UserActions.UserRotatedCameraAction move: return new UserRotatedCameraAction( action.Timestamp, action.ServerId, serverTitle, action.UserId, action.UserName, action.UserAddress, move.Channel, GetChannelName( action.ServerId, move.Channel ) );
			case Domain.UserActions.UserRanEventAction ev:
				string? eventName = await TryGetUserEventNameAsync( action.ServerId, ev.EventId, _componentsDescriptionsCache, reporter, cancellationToken );

				return new UserRanEventAction( action.Timestamp, action.ServerId, serverTitle, action.UserId, action.UserName, action.UserAddress, ev.EventId, eventName );
			// The out-pin list is looked up twice, once for the pin name and once for the message.
			// The message is MessageOn when sw.State is true and MessageOff otherwise.
			case Domain.UserActions.UserSwitchedOutPinAction sw: return
					new UserSwitchedOutPinAction( action.Timestamp, action.ServerId, serverTitle, action.UserId, action.UserName, action.UserAddress,
						sw.Channel, GetChannelName( sw.ServerId, sw.Channel ),
						sw.Pin, GetOutPinProperty( sw.ServerId, sw.Channel, sw.Pin, _componentsDescriptionsCache, reporter, pin => pin.Name ),
						sw.State, GetOutPinProperty( sw.ServerId, sw.Channel, sw.Pin, _componentsDescriptionsCache, reporter, pin => sw.State ? pin.MessageOn : pin.MessageOff ) );
			case Domain.UserActions.UserGotServersLogAction log: return new UserGotServersLogAction( action.Timestamp, action.ServerId, serverTitle, action.UserId, action.UserName, action.UserAddress, log.Range );
			case Domain.UserActions.UserTookSnapshotAction snap: return new UserTookSnapshootAction( action.Timestamp, action.ServerId, serverTitle, action.UserId, action.UserName, action.UserAddress, snap.Channel, GetChannelName( snap.ServerId, snap.Channel ), snap.SnapshotTime, snap.Description );
			}

			// Any action subtype without a case above ends up here, and the caller receives null.
			return null;
		}

		private async ValueTask<string?> TryGetUserEventNameAsync(
			VideoServerId serverId,
			int eventId,
			IVideoServersComponentsDescriptionsCache cache,
			IServerPropertiesReaderReporter<VideoServerId> reporter,
			CancellationToken cancellationToken ) {
			// Unavailable descriptions and an unknown event id are both reported as EventNotFound,
			// so the caller cannot tell the two apart.
			var events = await cache.TryGetUserEventsDescriptionsAsync( serverId, reporter, cancellationToken );
			if ( events == null ) {
				reporter.EventNotFound( eventId );
				return null;
			}

			// If several descriptions share the same EventId, the first one in the list wins.
			var description = events.FirstOrDefault( eventDesc => eventDesc.EventId == eventId );
			if ( description == null ) {
				reporter.EventNotFound( eventId );
				return null;
			}

			return description.Name;
		}

		private static string? GetOutPinProperty( VideoServerId serverId, uint channelId, uint pinId, IVideoServersComponentsDescriptionsCache cache, IServerPropertiesReaderReporter<VideoServerId> reporter, Func<CameraPinDescription, string?> get ) {
			// When the cache has no out-pin descriptions, this method returns null and makes no
			// report of its own.
			if ( !cache.TryGetCameraOutPinsDescriptions( serverId, channelId, reporter, out var outPins ) )
				return null;

			// pinId is used as a zero-based position in the list, not matched against any field.
			// For example, pinId 2 with only two pins gives null, which leads to OutPinNotFound.
			var pin = outPins.ElementAtOrDefault( (int)pinId );
			if ( pin == null ) {
				reporter.OutPinNotFound( serverId, channelId, pinId );
				return null;
			}

			// The selector may itself return null, for example when the chosen message is missing.
			return get( pin );
		}

		private string? GetChannelName( VideoServerId serverId, uint channelId ) =>
			_titlesCache.GetChannelTitle( new VideoServerChannelId( serverId, channelId ) );

		private IReadOnlyList<ChannelWithAudioDescription> ConvertChannels( VideoServerId serverId, IReadOnlyList<Domain.UserActions.ChannelIndexWithAudio> channels ) {
			// The whole title map for the server is fetched once, so each channel costs only a
			// dictionary lookup.
			IReadOnlyDictionary<uint, string> getTitle = _titlesCache.GetChannelsTitlesCache( serverId );

			// Order and HasAudio are kept. A channel index missing from the map gets a null title.
			// ToList builds the list immediately, so later reads do not repeat the lookups.
			return channels.Select( channel => new ChannelWithAudioDescription( channel.Index, getTitle.TryGetValue( channel.Index, out var t ) ? t : null, channel.HasAudio ) ).ToList();
		}
	}

}
