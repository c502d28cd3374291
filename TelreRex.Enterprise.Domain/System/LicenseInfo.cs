namespace TelreRex.Enterprise.Domain.System;

/// <summary>
/// Licence state read from the hardware key. MaxReservedChannelsCount is null when channels
/// reserving is off; Errors lists the key's errors.
/// </summary>
public record LicenseInfo(
    bool IsDemo,
    uint MaxChannelsCount,
    uint UsedChannelsCount,
    uint? MaxReservedChannelsCount,
    bool UserActionsLogging,
    bool EventsHandling,
    IReadOnlyList<string> Errors);
