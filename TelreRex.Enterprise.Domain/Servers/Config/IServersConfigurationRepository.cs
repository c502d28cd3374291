/*
 * Generic store of server configurations keyed by server id, which announces additions, updates
 * and removals through events. Its constraints tie the configuration and identity types to the
 * same id type, so identities from GetAllAsync and configurations share keys. Lookups, additions
 * and changes are async and cancellable, send failures to a reporter and give a bool or nullable
 * result.
 */
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Domain.Servers.Config;

public interface IServersConfigurationRepository<TId, TCfg, TServerIdentity>
    where TCfg : IServerConfiguration<TId>
    where TId : IServerId
    where TServerIdentity : ServerIdentity<TId>
{
    event Action<TId, TCfg> ServerAdded;

    /// <summary>
    /// Carries the server id and two configuration values.
    /// </summary>
    event Action<TId, TCfg, TCfg> ServerUpdated;

    event Action<TId> ServerRemoved;
        
    RepositoryCapabilities Capabilities { get; }

    Task<IReadOnlyList<TServerIdentity>> GetAllAsync(IRepositoryReporter reporter, CancellationToken cancellationToken);

    Task<TCfg?> TryGetServerConfigurationAsync(TId serverId, IServerConfigurationReporter reporter, CancellationToken cancellationToken);
        
    /// <summary>
    /// The add reporter has a ConfigurationAlreadyExist callback for a duplicate entry.
    /// </summary>
    Task<bool> TryAddServerConfigurationAsync(TCfg cfg, IAddConfigurationReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// An id change takes its own reporter type, not the per-server configuration reporter.
    /// </summary>
    Task<bool> TryUpdateIdAsync(TId oldServerId, TId newServerId, IUpdateIdOnExistingConfigurationReporter reporter, CancellationToken cancellationToken);

    Task<bool> TryUpdatePasswordAsync(TId serverId, string password, IServerConfigurationReporter reporter, CancellationToken cancellationToken);

    Task<bool> TryUpdateLastKnownTitleAsync(TId serverId, string title, IServerConfigurationReporter reporter, CancellationToken cancellationToken);
        
    Task<bool> TryRemoveServerConfigurationAsync(TId serverId, IServerConfigurationReporter reporter, CancellationToken cancellationToken);
}
