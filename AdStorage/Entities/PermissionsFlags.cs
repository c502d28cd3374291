using System.Text.Json.Serialization;

namespace AdStorage.Entities;

/// <summary>
/// Server and log rights of a VideoServerPermissionsDTO, packed into one value.
/// </summary>
[Flags]
public enum ServerPermissionsFlags
{
    None = 0,
    CanConnectServer = 1,
    CanSetupServer = 2,
    CanPlayArchiveServer = 4,
    CanControlServer = 8,
    CanConnectLog = 16,
    CanPlayArchiveLog = 32
}

/// <summary>
/// One channel's rights, audio included, packed into one byte; stored as two hex digits.
/// </summary>
[Flags]
[JsonConverter(typeof(ChannelPermissionsFlagsJsonConverter))]
public enum ChannelPermissionsFlags : byte
{
    None = 0,
    CanConnectChannel = 1,
    CanSetupChannel = 2,
    CanPlayArchiveChannel = 4,
    CanControlChannel = 8,
    CanConnectAudio = 16,
    CanPlayArchiveAudio = 32
}
