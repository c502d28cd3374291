using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.SDK.API.AuthenticationApi;

/// <summary>
/// Login name and password of a user.
/// </summary>
public record Credentials(string Login, string Password);

/// <summary>
/// Signed login of a recorder: its id and title, its clock, its password and secret key.
/// </summary>
public record NvrLoginRequest(NvrServerId ServerId, string Title, DateTime Time, string Password, byte[] Key);
