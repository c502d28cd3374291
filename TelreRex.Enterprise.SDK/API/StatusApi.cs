namespace TelreRex.Enterprise.SDK.API.StatusApi
{
    /// <summary>
    /// Licence state: demo mode, channel counts, licensed features and the errors of the last check.
    /// </summary>
    public record LicenseInfo(
        bool IsDemo,
        uint MaxChannelsCount,
        uint UsedChannelsCount,
        uint? MaxReservedChannelsCount,
        bool UserActionsLogging,
        bool EventsHandling,
        IReadOnlyList<string> Errors);
}

namespace TelreRex.Enterprise.SDK.API.VersionInfoApi
{
    /// <summary>
    /// Product version and the build it comes from.
    /// </summary>
    public record VersionInfo(string ProductVersion, string BuildTime, string Branch, string Hash);
}
