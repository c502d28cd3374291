/*
 * Serves a fixed, in-memory set of server configurations through three repository interfaces: two
 * video servers and one analytics server. The static constructor parses their identifiers once,
 * and each instance builds its configuration objects from them. Lookups compare the requested
 * identifier against those static IDs and answer at once through completed tasks. Every add,
 * update and remove method changes nothing, tells its reporter why and returns false, and the
 * change events accept subscriptions without storing them, so the set never changes after
 * construction. Every NVR method only reports NotImplemented.
 */
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Services.Storages;

/// <summary>
/// All three interfaces share the generic IServersConfigurationRepository base, so the events and
/// the GetAllAsync variants would clash by name and parameters. They are implemented explicitly per
/// closed generic type, and the rest are overloads told apart by the ID type.
/// </summary>
public class DebugServersRepository :
    IVideoServersConfigurationRepository,
    IAnalyticsServersConfigurationRepository,
    INvrServersConfigurationRepository
{
    /// <summary>
    /// Static so that every instance and every identity it builds share one parsed ID. Assigned
    /// only in the static constructor.
    /// </summary>
    internal static readonly VideoServerId Server107Id;
    private readonly VideoServerConfiguration _server107Configuration;

    internal static readonly VideoServerId Server200Id;
    private readonly VideoServerConfiguration _server200Configuration;

    internal static readonly AnalyticsServerId AnalyticsServerLocalId;
    private readonly AnalyticsServerConfiguration _analyticsServerLocalConfiguration;

    /// <summary>
    /// Runs once, before the first use of the type. A failed TryCreate throws here, and .NET
    /// surfaces that to callers as a TypeInitializationException, leaving the type unusable for the
    /// rest of the process.
    /// </summary>
    static DebugServersRepository()
    {
        if (!VideoServerId.TryCreate("01801019009B54D84DFC46", out var server107Id))
        {
            throw new Exception();
        }

        // The out variable is copied into the readonly static only after parsing succeeded, so the
        // field is never left holding a failed parse result.
        Server107Id = server107Id;

        if (!VideoServerId.TryCreate("01101019006BCD97C12875", out var server200Id))
        {
            throw new Exception();
        }

        Server200Id = server200Id;


        if (!AnalyticsServerId.TryCreate("deadc0de-4f4c-4550-5244-4f4d35444556", out var analyticsServerLocalId))
        {
            throw new Exception();
        }

        AnalyticsServerLocalId = analyticsServerLocalId;
    }

    /// <summary>
    /// By the time this runs, the static constructor has completed, so Server107Id, Server200Id and
    /// AnalyticsServerLocalId are already set when they are passed in here.
    /// </summary>
    public DebugServersRepository()
    {
        // НВР 107
        _server107Configuration = new VideoServerConfiguration(
            Server107Id,
            _server107PublicKey,
            "SERVER_PASSWORD_PLACEHOLDER",
            "!107");

        // НВР 200
        _server200Configuration = new VideoServerConfiguration(
            Server200Id,
            _server200PublicKey,
            "SERVER_PASSWORD_PLACEHOLDER",
            "!200");

        // Workstation
        _analyticsServerLocalConfiguration = new AnalyticsServerConfiguration(
            AnalyticsServerLocalId,
            new ServerAddress(new Uri("http://localhost:5000")),
            "00000000-0000-0000-0000-000000000000");
    }

    /// <summary>
    /// Instance field initializers run before the constructor body, so these arrays already exist
    /// when the constructor hands them to the video configurations, even though they are declared
    /// below it.
    /// </summary>
    private readonly byte[] _server107PublicKey = new byte[65];
    private readonly byte[] _server200PublicKey = new byte[65];

    /// <summary>
    /// Built once per instance with both constructor arguments false, and never changed because the
    /// property has no setter.
    /// </summary>
    public RepositoryCapabilities Capabilities { get; } = new(false, false);

    #region VideoServer Configuration

    /// <summary>
    /// The empty accessors discard every handler, so subscribing or unsubscribing has no effect and
    /// no handler is ever invoked. This fits a repository whose contents never change.
    /// </summary>
    event Action<VideoServerId, VideoServerConfiguration> IServersConfigurationRepository<VideoServerId, VideoServerConfiguration, VideoServerIdentity>.ServerAdded
    {
        add { }
        remove { }
    }

    event Action<VideoServerId, VideoServerConfiguration, VideoServerConfiguration> IServersConfigurationRepository<VideoServerId, VideoServerConfiguration, VideoServerIdentity>.ServerUpdated
    {
        add { }
        remove { }
    }

    event Action<VideoServerId> IServersConfigurationRepository<VideoServerId, VideoServerConfiguration, VideoServerIdentity>.ServerRemoved
    {
        add { }
        remove { }
    }

    /// <summary>
    /// Builds a new two-element array on each call from the stored configurations' LastKnownTitle
    /// values. The reporter and cancellation token are not used.
    /// </summary>
    public Task<IReadOnlyList<VideoServerIdentity>> GetAllAsync(IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        VideoServerIdentity[] servers =
        [
            new VideoServerIdentity(Server107Id, _server107Configuration.LastKnownTitle),

            new VideoServerIdentity(Server200Id, _server200Configuration.LastKnownTitle)
        ];

        return Task.FromResult<IReadOnlyList<VideoServerIdentity>>(servers);
    }

    /// <summary>
    /// A match on either static ID returns the stored configuration instance itself, not a new one.
    /// Any other ID completes with null and makes no reporter call.
    /// </summary>
    public Task<VideoServerConfiguration?> TryGetServerConfigurationAsync(VideoServerId serverId, IServerConfigurationReporter reporter,
        CancellationToken cancellationToken)
    {
        if (serverId == Server107Id)
        {
            return Task.FromResult<VideoServerConfiguration?>(_server107Configuration);
        }

        if (serverId == Server200Id)
        {
            return Task.FromResult<VideoServerConfiguration?>(_server200Configuration);
        }

        return Task.FromResult<VideoServerConfiguration?>(null);
    }

    /// <summary>
    /// Reports ConfigurationAlreadyExist for every cfg, even one whose ID matches neither known
    /// server, and returns false, so nothing can ever be added.
    /// </summary>
    public Task<bool> TryAddServerConfigurationAsync(VideoServerConfiguration cfg, IAddConfigurationReporter reporter, CancellationToken cancellationToken)
    {
        reporter.ConfigurationAlreadyExist();
        return Task.FromResult(false);
    }

    /// <summary>
    /// This method and the other video update and remove methods below report ServerNotFound for
    /// any ID, including the two known ones, and return false without touching the stored
    /// configurations.
    /// </summary>
    public Task<bool> TryUpdateIdAsync(VideoServerId oldServerId, VideoServerId newServerId, IUpdateIdOnExistingConfigurationReporter reporter,
        CancellationToken cancellationToken)
    {
        reporter.ServerNotFound();
        return Task.FromResult(false);
    }

    public Task<bool> TryUpdatePublicKeyAsync(VideoServerId videoServerId, byte[] publicKey, IServerConfigurationReporter reporter,
        CancellationToken cancellationToken)
    {
        reporter.ServerNotFound();
        return Task.FromResult(false);
    }

    public Task<bool> TryUpdatePasswordAsync(VideoServerId videoServerId, string title, IServerConfigurationReporter reporter,
        CancellationToken cancellationToken)
    {
        reporter.ServerNotFound();
        return Task.FromResult(false);
    }

    public Task<bool> TryUpdateLastKnownTitleAsync(VideoServerId videoServerId, string password, IServerConfigurationReporter reporter,
        CancellationToken cancellationToken)
    {
        reporter.ServerNotFound();
        return Task.FromResult(false);
    }

    public Task<bool> TryRemoveServerConfigurationAsync(VideoServerId serverId, IServerConfigurationReporter reporter, CancellationToken cancellationToken)
    {
        reporter.ServerNotFound();
        return Task.FromResult(false);
    }

    #endregion


    #region AnalyticsServer Configuration

    /// <summary>
    /// As on the video side, subscriptions are accepted and dropped, so no analytics change
    /// notification is ever raised.
    /// </summary>
    event Action<AnalyticsServerId, AnalyticsServerConfiguration> IServersConfigurationRepository<AnalyticsServerId, AnalyticsServerConfiguration, AnalyticsServerIdentity>.ServerAdded
    {
        add { }
        remove { }
    }

    event Action<AnalyticsServerId, AnalyticsServerConfiguration, AnalyticsServerConfiguration> IServersConfigurationRepository<AnalyticsServerId, AnalyticsServerConfiguration, AnalyticsServerIdentity>.ServerUpdated
    {
        add { }
        remove { }
    }

    event Action<AnalyticsServerId> IServersConfigurationRepository<AnalyticsServerId, AnalyticsServerConfiguration, AnalyticsServerIdentity>.ServerRemoved
    {
        add { }
        remove { }
    }

    /// <summary>
    /// This is an explicit implementation because the public video GetAllAsync has the same
    /// parameters and differs only in return type. It returns a one-element list whose identity
    /// also carries the configured address alongside the title.
    /// </summary>
    Task<IReadOnlyList<AnalyticsServerIdentity>> IServersConfigurationRepository<AnalyticsServerId, AnalyticsServerConfiguration, AnalyticsServerIdentity>.GetAllAsync(IRepositoryReporter reporter,
        CancellationToken cancellationToken)
    {
        AnalyticsServerIdentity[] servers =
        [
            new AnalyticsServerIdentity(AnalyticsServerLocalId, _analyticsServerLocalConfiguration.Address, _analyticsServerLocalConfiguration.LastKnownTitle),
        ];

        return Task.FromResult<IReadOnlyList<AnalyticsServerIdentity>>(servers);
    }

    /// <summary>
    /// Each analytics change method reports NotImplemented, passing its own method name, then
    /// returns false.
    /// </summary>
    public Task<bool> TryUpdateIdAsync(AnalyticsServerId oldServerId, AnalyticsServerId newServerId, IUpdateIdOnExistingConfigurationReporter reporter, CancellationToken cancellationToken)
    {
        reporter.NotImplemented(nameof(TryUpdateIdAsync));
        return Task.FromResult(false);
    }

    public Task<bool> TryUpdatePasswordAsync(AnalyticsServerId serverId, string password, IServerConfigurationReporter reporter, CancellationToken cancellationToken)
    {
        reporter.NotImplemented(nameof(TryUpdatePasswordAsync));
        return Task.FromResult(false);
    }

    public Task<bool> TryUpdateLastKnownTitleAsync(AnalyticsServerId serverId, string title, IServerConfigurationReporter reporter, CancellationToken cancellationToken)
    {
        reporter.NotImplemented(nameof(TryUpdateLastKnownTitleAsync));
        return Task.FromResult(false);
    }

    public Task<bool> TryRemoveServerConfigurationAsync(AnalyticsServerId serverId, IServerConfigurationReporter reporter, CancellationToken cancellationToken)
    {
        reporter.NotImplemented(nameof(TryRemoveServerConfigurationAsync));
        return Task.FromResult(false);
    }

    public Task<bool> TryUpdateUriAsync(AnalyticsServerId serverId, ServerAddress newServerAddress, IServerConfigurationReporter reporter, CancellationToken cancellationToken)
    {
        reporter.NotImplemented(nameof(TryUpdateUriAsync));
        return Task.FromResult(false);
    }

    /// <summary>
    /// Same lookup rule as the video side: only AnalyticsServerLocalId matches, and any other ID
    /// completes with null and no report.
    /// </summary>
    public Task<AnalyticsServerConfiguration?> TryGetServerConfigurationAsync(
        AnalyticsServerId serverId,
        IServerConfigurationReporter reporter,
        CancellationToken cancellationToken)
    {
        if (serverId == AnalyticsServerLocalId)
        {
            return Task.FromResult<AnalyticsServerConfiguration?>(_analyticsServerLocalConfiguration);
        }

        return Task.FromResult<AnalyticsServerConfiguration?>(null);
    }

    public Task<bool> TryAddServerConfigurationAsync(
        AnalyticsServerConfiguration cfg,
        IAddConfigurationReporter reporter,
        CancellationToken cancellationToken)
    {
        // nameof on a qualified interface member yields only the simple name, so the text passed
        // here matches the form of the other NotImplemented reports.
        reporter.NotImplemented(nameof(IAnalyticsServersConfigurationRepository.TryAddServerConfigurationAsync));
        return Task.FromResult(false);
    }

    #endregion

    #region NvrServer Configuration

    /// <summary>
    /// The NVR events also drop their subscriptions, so no NVR change is ever announced.
    /// </summary>
    event Action<NvrServerId, NvrServerConfiguration> IServersConfigurationRepository<NvrServerId, NvrServerConfiguration, NvrServerIdentity>.ServerAdded
    {
        add { }
        remove { }
    }

    event Action<NvrServerId, NvrServerConfiguration, NvrServerConfiguration> IServersConfigurationRepository<NvrServerId, NvrServerConfiguration, NvrServerIdentity>.ServerUpdated
    {
        add { }
        remove { }
    }

    event Action<NvrServerId> IServersConfigurationRepository<NvrServerId, NvrServerConfiguration, NvrServerIdentity>.ServerRemoved
    {
        add { }
        remove { }
    }


    /// <summary>
    /// This is explicit for the same return-type reason as the analytics GetAllAsync. It calls
    /// NotImplemented on the reporter before completing the task.
    /// </summary>
    Task<IReadOnlyList<NvrServerIdentity>> IServersConfigurationRepository<NvrServerId, NvrServerConfiguration, NvrServerIdentity>.GetAllAsync(IRepositoryReporter reporter,
        CancellationToken cancellationToken)
    {
        reporter.NotImplemented(nameof(INvrServersConfigurationRepository.GetAllAsync));
        return Task.FromResult<IReadOnlyList<NvrServerIdentity>>(null!);
    }

    /// <summary>
    /// Unlike the video and analytics lookups, which stay silent on an unknown ID, this reports
    /// NotImplemented for every ID and then completes with null.
    /// </summary>
    public Task<NvrServerConfiguration?> TryGetServerConfigurationAsync(NvrServerId serverId,
        IServerConfigurationReporter reporter,
        CancellationToken cancellationToken)
    {
        reporter.NotImplemented(nameof(INvrServersConfigurationRepository.TryGetServerConfigurationAsync));
        return Task.FromResult<NvrServerConfiguration?>(null);
    }

    /// <summary>
    /// Every NVR change method follows the same shape: a NotImplemented report carrying the method
    /// name, then false.
    /// </summary>
    public Task<bool> TryAddServerConfigurationAsync(NvrServerConfiguration cfg,
        IAddConfigurationReporter reporter,
        CancellationToken cancellationToken)
    {
        reporter.NotImplemented(nameof(INvrServersConfigurationRepository.TryAddServerConfigurationAsync));
        return Task.FromResult(false);
    }

    public Task<bool> TryUpdateIdAsync(NvrServerId oldServerId, NvrServerId newServerId, IUpdateIdOnExistingConfigurationReporter reporter, CancellationToken cancellationToken)
    {
        reporter.NotImplemented(nameof(TryUpdateIdAsync));
        return Task.FromResult(false);
    }

    public Task<bool> TryUpdatePasswordAsync(NvrServerId serverId, string password, IServerConfigurationReporter reporter, CancellationToken cancellationToken)
    {
        reporter.NotImplemented(nameof(TryUpdatePasswordAsync));
        return Task.FromResult(false);
    }

    public Task<bool> TryUpdateLastKnownTitleAsync(NvrServerId serverId, string title, IServerConfigurationReporter reporter, CancellationToken cancellationToken)
    {
        reporter.NotImplemented(nameof(TryUpdateLastKnownTitleAsync));
        return Task.FromResult(false);
    }

    public Task<bool> TryRemoveServerConfigurationAsync(NvrServerId serverId, IServerConfigurationReporter reporter, CancellationToken cancellationToken)
    {
        reporter.NotImplemented(nameof(TryRemoveServerConfigurationAsync));
        return Task.FromResult(false);
    }

    /// <summary>
    /// Takes no key value, only the server ID. Like the rest of the NVR side, it reports
    /// NotImplemented and returns false.
    /// </summary>
    public Task<bool> TryUpdateSecretKeyAsync(NvrServerId serverId, IServerConfigurationReporter reporter, CancellationToken cancellationToken)
    {
        reporter.NotImplemented(nameof(TryUpdateSecretKeyAsync));
        return Task.FromResult(false);
    }

    #endregion
}
