/*
 * Assembles a LicenseInfo snapshot for callers of ILicenseInformer. Most values are cached
 * readings from the shared licensing service instance. The used channel count comes from the
 * connected video servers watcher, and a feature flag decides whether the channel-reserving count
 * is reported at all. ForceLicenseChecking asks the same instance to refresh its licence limits
 * and reports problems through the given reporter.
 */
using Guardant;
using Microsoft.FeatureManagement;
using TelreRex.Enterprise.App.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.System;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TelreRex.Enterprise.App.Services
{
	public class LicenseInfoBuilder : ILicenseInformer
	{
		private readonly IFeatureManager _featureManager;
		private readonly IConnectedVideoServersWatcher _connectedVideoServersWatcher;

		public LicenseInfoBuilder(IFeatureManager featureManager,
			IConnectedVideoServersWatcher connectedVideoServersWatcher)
		{
			_featureManager = featureManager;
			_connectedVideoServersWatcher = connectedVideoServersWatcher;
		}

		public async ValueTask<LicenseInfo> GetLicenseInfoAsync(CancellationToken cancellationToken)
		{
			var service = GuardantService.Instance;
			var channelsLicenseCount = service.AuthLicensesCachedValue;
			bool isChannelReservingFeatureEnabled = await FeatureHelper.IsFeatureDefinedAndEnabled(_featureManager, "ChannelsReserving", cancellationToken);
			// When the ChannelsReserving flag is undefined or off, the count is null rather than
			// zero, so it can be told apart from a real zero count.
			uint? channelReservingLicenseCount = isChannelReservingFeatureEnabled ? service.ChannelReservingLicensesCachedValue : null;
			uint usedChannelsLicenseCount = _connectedVideoServersWatcher.GetNecessaryLicenseCount();
			var userActionsLoggingEnabled = service.UserActionsLoggingCachedValue;
			var eventConfirmationEnabled = service.EventConfirmationCachedValue;
			var demo = service.IsDemo;

			// Duplicate errors are dropped, and ToList takes a copy as of this moment.
			var errors = service.Errors.Distinct().ToList();

			return new LicenseInfo(demo, channelsLicenseCount, usedChannelsLicenseCount, channelReservingLicenseCount,
				userActionsLoggingEnabled, eventConfirmationEnabled, errors);
		}

		public void ForceLicenseChecking(IGuardantErrorReporter reporter)
		{
			var guardantService = GuardantService.Instance;
			guardantService.UpdateLicenseMaxNum(reporter);
		}
	}
}
