using System.Reflection;
using TelreRex.Enterprise.Domain.System;

namespace TelreRex.Enterprise.App.Services;

/// <summary>
/// Version data of the running program, read from its assembly: the informational version (its
/// part after '+' is the source revision the SDK records) and the BuildTime and Branch metadata
/// the project file writes.
/// </summary>
public class AppInformation : IAppInformation
{
	public AppInformation()
	{
		var assembly = typeof(AppInformation).Assembly;
		var informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
			?? assembly.GetName().Version?.ToString() ?? string.Empty;
		var plus = informationalVersion.IndexOf('+');
		ProductVersion = plus < 0 ? informationalVersion : informationalVersion[..plus];
		Hash = plus < 0 ? string.Empty : informationalVersion[(plus + 1)..];

		string Metadata(string key) => assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
			.FirstOrDefault(a => a.Key == key)?.Value ?? string.Empty;
		BuildTime = Metadata(nameof(BuildTime));
		Branch = Metadata(nameof(Branch));
	}

	public string ProductVersion { get; }

	public string BuildTime { get; }

	public string Branch { get; }

	public string Hash { get; }
}
