/*
 * Keeps a Prometheus gauge in step with a watcher of connected servers, with one gauge for each
 * concrete subclass. The base constructor creates the gauge under the name the subclass passes in
 * and subscribes to the watcher's list-change event. Dispose removes that subscription. The gauge
 * moves by deltas: each add raises it by one, each remove lowers it by one, and a clear resets it.
 */
using TelreRex.Enterprise.Domain.Servers;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using Prometheus;
using System;

namespace TelreRex.Enterprise.App.Metrics;

public abstract class MetricOnlineServersService<TServerId> : IDisposable
	where TServerId : IServerId
{
	private readonly Gauge _gauge;
	private readonly IConnectedServersWatcher<TServerId> _connectedServersWatcher;

	protected MetricOnlineServersService(string name, IConnectedServersWatcher<TServerId> connectedServersWatcher)
	{
		_gauge = global::Prometheus.Metrics.CreateGauge(name, string.Empty);
		_connectedServersWatcher = connectedServersWatcher;

		_connectedServersWatcher.ServersListChanged += _connectedServersWatcher_ServersListChanged;
	}

	public virtual void Dispose()
	{
		_connectedServersWatcher.ServersListChanged -= _connectedServersWatcher_ServersListChanged;
	}

	private void _connectedServersWatcher_ServersListChanged(
		IConnectedServersWatcher<TServerId> connectedServersWatcher, ServersListChangedArgs<ServerIdentity<TServerId>> args)
	{
		// The gauge starts at zero and moves only with events received after subscription. Actions
		// other than these three leave it unchanged. For example, add, add, remove gives 1.
		switch (args.Action)
		{
			case ServersListChangedAction.Add:
				_gauge.Inc(1);
				return;

			case ServersListChangedAction.Remove:
				_gauge.Dec(1);
				return;

			case ServersListChangedAction.Clear:
				_gauge.Set(0);
				return;
		}
	}
}

public class MetricOnlineVideoServersService : MetricOnlineServersService<VideoServerId>
{
	private const string Name = "total_onlineVideoServers";

	public MetricOnlineVideoServersService(IConnectedVideoServersWatcher connectedServersWatcher) : base(Name,
		connectedServersWatcher)
	{
	}
}

public class MetricOnlineAnalyticsServersService : MetricOnlineServersService<AnalyticsServerId>
{
	private const string Name = "total_onlineAnalyticsServers";
	public MetricOnlineAnalyticsServersService(IConnectedAnalyticsServersWatcher connectedServersWatcher) : base(Name,
		connectedServersWatcher)
	{
	}
}
