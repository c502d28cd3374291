/*
 * Starts the server process as a service. On Linux it hands control straight to
 * AuthService.CreateAndRun. On any other platform it builds and runs a Windows service through
 * Topshelf and prints the exit code when the host returns.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System;
using System.Runtime.InteropServices;
using Topshelf;
using Topshelf.HostConfigurators;

namespace TelreRex.Enterprise.App
{
	/// <summary>
	///     Represents all initialization.
	/// </summary>
	public class Program
	{
		private const string ServerServiceDescription = @"Domination Management Server service";

		private const string ServerServiceDisplayName = @"Domination Management Server";

		private const string ServerServiceName = @"DominationManagementServer";


		public static void Main()
		{
			RunService();
		}

		private static void RunService()
		{
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
			{
				RunLinuxService();
				return;
			}

			RunWindowsService();
		}

		private static void RunLinuxService()
		{
			AuthService.CreateAndRun();
		}

		private static void RunWindowsService()
		{
			var exitCode = HostFactory.New(Setup).Run();
			Console.WriteLine(exitCode.ToString());
		}

		private static void Setup(HostConfigurator host)
		{
			// The service runs as LocalSystem, starts automatically with a delay, and is restarted
			// at once after a failure.
			host.RunAsLocalSystem();

			host.SetStartTimeout(TimeSpan.FromSeconds(20));
			host.SetStopTimeout(TimeSpan.FromSeconds(10));
			host.StartAutomaticallyDelayed();
			host.SetDescription(ServerServiceDescription);
			host.SetDisplayName(ServerServiceDisplayName);
			host.SetServiceName(ServerServiceName);

			host.EnableServiceRecovery(recovery => { recovery.RestartService(TimeSpan.Zero); });

			host.Service<AuthService>(starter =>
			{
				starter.ConstructUsing(settings => new AuthService(settings));
				starter.WhenStarted((tc, hostControl) => tc.Start(hostControl));
				// Asks the service controller for 120 more seconds before start, on top of the
				// 20-second start timeout set above.
				starter.BeforeStartingService(a => a.RequestAdditionalTime(TimeSpan.FromSeconds(120)));
				starter.WhenStopped(tc => tc.Stop());
			});
		}
	}
}
