/*
 * Publishes the number of connected users as a Prometheus gauge. It subscribes to the watcher on
 * construction and unsubscribes in Dispose.
 */
using TelreRex.Enterprise.Domain.Servers.Connection;
using Prometheus;
using System;

namespace TelreRex.Enterprise.App.Metrics
{
	public class MetricOnlineUserService : IDisposable
	{
		private const string Name = "total_onlineUsers";

		private readonly Gauge _gauge;
		private readonly IConnectedUsersWatcher _connectedUsersWatcher;

		public MetricOnlineUserService(IConnectedUsersWatcher connectedUsersWatcher)
		{
			_gauge = global::Prometheus.Metrics.CreateGauge(Name, string.Empty);
			_connectedUsersWatcher = connectedUsersWatcher;

			_connectedUsersWatcher.UsersListChanged += OnConnectedUsersListChanged;
		}
		
		public void Dispose()
		{
			_connectedUsersWatcher.UsersListChanged -= OnConnectedUsersListChanged;
		}

		private void OnConnectedUsersListChanged(IConnectedUsersWatcher sender)
		{
			// Each change recounts the whole map instead of applying a delta. For example, 3
			// enterprise users plus 2 local users set the gauge to 5.
			var map = sender.GetUsersMap();
			var count = map.EnterpriseUsers.Count + map.LocalUsers.Count;
			_gauge.Set(count);
		}
	}
}
