/*
 * Keeps, for each video server the watcher reports as connected, a map from that server's numeric
 * internal user ids to UserId values, filled whenever the server raises its external-user
 * authentication event. The constructor subscribes to the watcher: a connect creates an Entry that
 * listens to that server, and BeforeDisconnect removes the Entry and unsubscribes it. Lookups go
 * through the per-server entries and call reporter.ServerNotFound when no entry exists. Dispose
 * unhooks the watcher and every Entry.
 */
using System.Diagnostics.CodeAnalysis;
using System.Collections.Concurrent;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Services.Servers;

namespace TelreRex.Enterprise.Services.Users;

public sealed class UserIdsMatches : IUserIdsMatches
{
	public UserIdsMatches(ConnectedVideoServersWatcher serversWatcher)
	{
		_serversWatcher = serversWatcher;

		_serversWatcher.Connected += OnServerConnected;
		_serversWatcher.BeforeDisconnect += OnBeforeServerDisconnect;
	}

	public void Dispose()
	{
		// A second call returns here because the first call already cancelled _lifeTime.
		if (_lifeTime.IsCancellationRequested)
			return;

		_lifeTime.Cancel();

		_serversWatcher.Connected -= OnServerConnected;
		_serversWatcher.BeforeDisconnect -= OnBeforeServerDisconnect;

		// Disposing each Entry detaches it from its server's authentication event before the map
		// is emptied.
		foreach (var entry in _entries.Values)
			entry.Dispose();
		_entries.Clear();

		_lifeTime.Dispose();
	}

	public bool TryGet(
		VideoServerId serverId,
		uint internalId,
		IServerOperationReporter reporter,
		out UserId id)
	{
		if (!_entries.TryGetValue(serverId, out var entry))
		{
			reporter.ServerNotFound();

			id = new UserId(Guid.Empty);
			return false;
		}

		// A known server with an unknown internal id returns false without calling the reporter.
		return entry.Matches.TryGetValue(internalId, out id);
	}

	public bool TryGetAllMatches(
		VideoServerId serverId,
		IServerOperationReporter reporter,
		[NotNullWhen(true)] out IReadOnlyDictionary<uint, UserId>? userIdsMatches)
	{
		if (!_entries.TryGetValue(serverId, out var entry))
		{
			reporter.ServerNotFound();

			userIdsMatches = null;
			return false;
		}

		// The caller gets the live concurrent dictionary, so later authentications and removals
		// show through it.
		userIdsMatches = entry.Matches;
		return true;
	}

	public void OnUserDisconnected(UserId userId)
	{
		foreach (var entry in _entries.Values)
		{
			// One user can be mapped under several internal ids on several servers; keys are
			// collected first, then every matching one is removed.
			foreach (var key in
				entry.Matches
				.Where(pair =>
				{
					return pair.Value == userId;
				})
				.Select(pair =>
				{
					return pair.Key;
				})
				.ToList())
			{
				entry.Matches.TryRemove(key, out _);
			}
		}
	}

	private sealed class Entry : IDisposable
	{
		public ConcurrentDictionary<uint, UserId> Matches { get; } = [];

		public Entry(UplinkedServer server)
		{
			_server = server;

			_server.ExternalUserAuthentificated += OnExternalUserAuthenticated;
		}

		public void Dispose()
		{
			_server.ExternalUserAuthentificated -= OnExternalUserAuthenticated;
		}

		private void OnExternalUserAuthenticated(UplinkedServer sender, Guid guid, uint id)
		{
			// The indexer overwrites any earlier mapping for the same internal id, so the latest
			// authentication wins.
			Matches[id] = new UserId(guid);
		}

		private readonly UplinkedServer _server;
	}

	private void OnServerConnected(IConnectedVideoServersWatcher sender, UplinkedServer server)
	{
		// Entries are added under server.Inn but removed under description.Id on disconnect, so
		// the two must refer to the same id for cleanup to happen.
		_entries.TryAdd(server.Inn, new Entry(server));
	}

	private void OnBeforeServerDisconnect(
		IConnectedServersWatcher<VideoServerId> sender,
		ServerDescription<VideoServerId> description)
	{
		// Removal and unsubscription happen before the server disconnects, so no authentication
		// can be recorded for a server that is no longer tracked.
		if (_entries.TryRemove(description.Id, out var entry))
			entry.Dispose();
	}

	private readonly ConcurrentDictionary<VideoServerId, Entry> _entries = [];
	private readonly CancellationTokenSource _lifeTime = new();
	private readonly ConnectedVideoServersWatcher _serversWatcher;
}
