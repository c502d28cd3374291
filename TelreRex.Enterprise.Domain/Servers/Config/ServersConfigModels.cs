using System.Security.Cryptography;
using System.Text;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.Servers.Config;

/// <summary>
/// Stored settings of a video server: its public key, the password used to reach it and its
/// last title.
/// </summary>
public record VideoServerConfiguration(VideoServerId ServerId, byte[] PublicKey, string Password, string LastKnownTitle)
    : IServerConfiguration<VideoServerId>;

/// <summary>
/// Stored settings of an analytics server, which is reached at Address.
/// </summary>
public record AnalyticsServerConfiguration(AnalyticsServerId ServerId, ServerAddress Address, string Password, string LastKnownTitle = "")
    : IServerConfiguration<AnalyticsServerId>
{
    public AnalyticsServerId Id => ServerId;

    /// <summary>
    /// How the server is reached: Address and Password.
    /// </summary>
    public AnalyticsServerAccessConfiguration AccessConfiguration => new(Address, Password);

    /// <summary>
    /// What is known of the server: LastKnownTitle.
    /// </summary>
    public AnalyticsServerState State => new(LastKnownTitle);
}

public record AnalyticsServerAccessConfiguration(ServerAddress Address, string Password);

public record AnalyticsServerState(string LastKnownTitle);

/// <summary>
/// Stored settings of a recorder server, which connects in by itself.
/// </summary>
public record NvrServerConfiguration(NvrServerId ServerId, string Password, string LastKnownTitle)
    : IServerConfiguration<NvrServerId>
{
    /// <summary>
    /// The hash of the password, by ComputePasswordHash unless given.
    /// </summary>
    public string PasswordHash { get; init; } = ComputePasswordHash(Password);

    /// <summary>
    /// SHA-256 of the password's UTF-8 bytes, in hex.
    /// </summary>
    public static string ComputePasswordHash(string password) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));
}

public record AnalyticsServerIdentity(AnalyticsServerId ServerId, ServerAddress Address, string LastKnownTitle)
    : ServerIdentity<AnalyticsServerId>(ServerId, LastKnownTitle);

public record NvrServerIdentity(NvrServerId ServerId, string LastKnownTitle)
    : ServerIdentity<NvrServerId>(ServerId, LastKnownTitle);

/// <summary>
/// Which changes a servers configuration repository allows.
/// </summary>
public record RepositoryCapabilities(bool CanUpdateBackupSettings = true, bool CanWrite = true);

/// <summary>
/// Failures while a stored configuration is moved to a new server id.
/// </summary>
public interface IUpdateIdOnExistingConfigurationReporter : IRepositoryReporter
{
    /// <summary>
    /// No configuration is stored for the old id.
    /// </summary>
    void ServerNotFound();

    /// <summary>
    /// A configuration is already stored for the new id.
    /// </summary>
    void IdIsBusy();

    /// <summary>
    /// Why moving a configuration failed.
    /// </summary>
    public static class Reasons
    {
        /// <summary>
        /// No configuration is stored for the old id: ServerNotFound.
        /// </summary>
        public sealed class SourceNotFound;

        /// <summary>
        /// A configuration is already stored for the new id: IdIsBusy.
        /// </summary>
        public sealed class IdIsBusy;
    }

    /// <summary>
    /// Reports the failure named by TReason, one of Reasons.
    /// </summary>
    void UpdateFailed<TReason>()
    {
        if (typeof(TReason) == typeof(Reasons.SourceNotFound))
            ServerNotFound();
        else
            IdIsBusy();
    }
}

/// <summary>
/// Storage of recorder servers' configurations.
/// </summary>
public interface INvrServersConfigurationRepository
    : IServersConfigurationRepository<NvrServerId, NvrServerConfiguration, NvrServerIdentity>
{
}
