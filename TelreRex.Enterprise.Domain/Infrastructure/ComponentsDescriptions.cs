namespace TelreRex.Enterprise.Domain.Infrastructure;

/// <summary>
/// A user event configured on a video server, which a user can run by hand.
/// </summary>
public record UserEventDescription(int EventId, string Name);

/// <summary>
/// An output pin of a camera with the messages shown when it is switched on and off.
/// </summary>
public record CameraPinDescription(uint PinId, string Name, string MessageOn, string MessageOff);
