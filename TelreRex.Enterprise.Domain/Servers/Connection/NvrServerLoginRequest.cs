/*
 * Groups the server id, title, time, password and secret key for a login.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.Servers.Connection;

public record NvrServerLoginRequest(
    NvrServerId ServerId,
    string Title,
    DateTime Time,
    string Password,
    byte[] SecretKey
);
