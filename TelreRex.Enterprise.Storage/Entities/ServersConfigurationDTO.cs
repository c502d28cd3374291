using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Servers.Config;

namespace TelreRex.Enterprise.Storage.Entities;

/// <summary>
/// Video server configuration row. The public key and the password are kept encrypted with the
/// IV held in Salt; both use the one EncryptMethod.
/// </summary>
public class ServerConfigurationDTO : IServerConfigurationDTO
{
    private ServerConfigurationDTO()
    {
    }

    public ServerConfigurationDTO(VideoServerConfiguration cfg)
    {
        InternalId = cfg.ServerId.ToString();
        LastKnowTitle = cfg.LastKnownTitle;
    }

    public int Id { get; set; }

    public string InternalId { get; set; } = string.Empty;

    public byte[] Salt { get; set; } = [];

    public byte[] PublicKey { get; set; } = [];

    public string? Password { get; set; }

    public EncryptMethod EncryptMethod { get; set; }

    public string? LastKnowTitle { get; set; }

    public bool IsBackup { get; set; }

    public List<ReservingChannelDTO> ReservingChannels { get; set; } = [];
}

public class AnalyticsServerConfigurationDTO : IServerConfigurationDTO
{
    private AnalyticsServerConfigurationDTO()
    {
    }

    public AnalyticsServerConfigurationDTO(string internalId, string? password, IV iv, EncryptMethod encryptMethod,
        string url, string? lastKnowTitle)
    {
        InternalId = internalId;
        Password = password;
        Salt = iv.Value;
        EncryptMethod = encryptMethod;
        Url = url;
        LastKnowTitle = lastKnowTitle;
    }

    public int Id { get; set; }

    public string InternalId { get; set; } = string.Empty;

    public string? Password { get; set; }

    public byte[] Salt { get; set; } = [];

    public EncryptMethod EncryptMethod { get; set; }

    public string Url { get; set; } = string.Empty;

    public string? LastKnowTitle { get; set; }
}

public class NvrServerConfigurationDTO : IServerConfigurationDTO
{
    public int Id { get; set; }

    public string InternalId { get; set; } = string.Empty;

    public string Username { get; set; } = string.Empty;

    public string? Password { get; set; }

    public byte[] Salt { get; set; } = [];

    public EncryptMethod EncryptMethod { get; set; }

    public string? LastKnowTitle { get; set; }
}

/// <summary>
/// A server configuration row, found by its server id's string form.
/// </summary>
public interface IServerConfigurationDTO
{
    string InternalId { get; set; }
}
