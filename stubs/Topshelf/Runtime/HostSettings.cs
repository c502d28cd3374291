// Stand-in for the Topshelf package: the settings handed to the service's constructor.
namespace Topshelf.Runtime;

public sealed record HostSettings(string ServiceName, string DisplayName, string Description);
