namespace TelreRex.Enterprise.SDK.Core;

/// <summary>
/// Entry of a configured servers list with the connection state.
/// </summary>
public record ServersListEntry<TServerId>(TServerId ServerId, string? Title, bool Connected, string? LastError);

/// <summary>
/// Password set when a server is approved or changed later; null means the default one.
/// </summary>
public record ChangePasswordRequest(string? Password);
