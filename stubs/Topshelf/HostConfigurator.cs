// Stand-in for the Topshelf package: host and service configuration.
// Service-manager settings (account, start mode, recovery) are kept; in the console they don't apply.
using Topshelf.Runtime;

namespace Topshelf.HostConfigurators;

public sealed class HostConfigurator
{
    internal string ServiceName { get; private set; } = "";
    internal string DisplayName { get; private set; } = "";
    internal string Description { get; private set; } = "";
    internal TimeSpan StartTimeout { get; private set; } = TimeSpan.FromSeconds(10);
    internal TimeSpan StopTimeout { get; private set; } = TimeSpan.FromSeconds(10);
    internal bool RunsAsLocalSystem { get; private set; }
    internal bool StartsDelayed { get; private set; }
    internal ServiceRecoveryConfigurator Recovery { get; } = new();
    internal IServiceRunner? Runner { get; private set; }
    internal HostSettings Settings => new(ServiceName, DisplayName, Description);

    public void RunAsLocalSystem() => RunsAsLocalSystem = true;

    public void SetStartTimeout(TimeSpan timeout) => StartTimeout = timeout;

    public void SetStopTimeout(TimeSpan timeout) => StopTimeout = timeout;

    public void StartAutomaticallyDelayed() => StartsDelayed = true;

    public void SetDescription(string description) => Description = description;

    public void SetDisplayName(string name) => DisplayName = name;

    public void SetServiceName(string name) => ServiceName = name;

    public void EnableServiceRecovery(Action<ServiceRecoveryConfigurator> configure) => configure(Recovery);

    public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
    {
        var service = new ServiceConfigurator<T>();
        configure(service);
        Runner = service;
    }
}

public sealed class ServiceRecoveryConfigurator
{
    internal List<TimeSpan> RestartDelays { get; } = new();

    public ServiceRecoveryConfigurator RestartService(TimeSpan delay)
    {
        RestartDelays.Add(delay);
        return this;
    }
}

internal interface IServiceRunner
{
    void Create(HostSettings settings);
    void BeforeStarting(HostStartContext context);
    bool Start(HostControl control);
    void Stop();
}

public sealed class ServiceConfigurator<T> : IServiceRunner where T : class
{
    private Func<HostSettings, T>? _factory;
    private Func<T, HostControl, bool>? _start;
    private Action<T>? _stop;
    private Action<HostStartContext>? _beforeStart;
    private T? _service;

    public void ConstructUsing(Func<HostSettings, T> factory) => _factory = factory;

    public void WhenStarted(Func<T, HostControl, bool> start) => _start = start;

    public void WhenStopped(Action<T> stop) => _stop = stop;

    public void BeforeStartingService(Action<HostStartContext> callback) => _beforeStart = callback;

    void IServiceRunner.Create(HostSettings settings) =>
        _service = (_factory ?? throw new InvalidOperationException("ConstructUsing was not called."))(settings);

    void IServiceRunner.BeforeStarting(HostStartContext context) => _beforeStart?.Invoke(context);

    bool IServiceRunner.Start(HostControl control) => _start is null || _start(_service!, control);

    void IServiceRunner.Stop() => _stop?.Invoke(_service!);
}
