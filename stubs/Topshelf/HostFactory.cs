// Stand-in for the Topshelf package (Windows service host), which is not served here.
// Holds only the members the program calls; the host runs the service in the console
// until Ctrl+C or SIGTERM, the way Topshelf does when started from a command line.
using Topshelf.HostConfigurators;

namespace Topshelf;

public static class HostFactory
{
    public static ConsoleHost New(Action<HostConfigurator> configure)
    {
        var configurator = new HostConfigurator();
        configure(configurator);
        return new ConsoleHost(configurator);
    }
}

public enum TopshelfExitCode
{
    Ok = 0,
    AbnormalExit = 1,
    ServiceControlRequestFailed = 2
}

/// <summary>Passed to the service's start callback.</summary>
public interface HostControl
{
}

public sealed class HostStartContext
{
    internal TimeSpan AdditionalTime { get; private set; }

    public void RequestAdditionalTime(TimeSpan timeRemaining) => AdditionalTime += timeRemaining;
}

/// <summary>A configured host; <see cref="Run"/> runs the service in the console.</summary>
public sealed class ConsoleHost : HostControl
{
    private readonly HostConfigurator _configurator;

    internal ConsoleHost(HostConfigurator configurator)
    {
        _configurator = configurator;
    }

    public TopshelfExitCode Run()
    {
        var service = _configurator.Runner
            ?? throw new InvalidOperationException("No service was configured.");
        Console.WriteLine($"{_configurator.DisplayName} ({_configurator.ServiceName}): {_configurator.Description}");

        using var stopRequested = new ManualResetEventSlim();
        ConsoleCancelEventHandler onCancel = (_, e) =>
        {
            e.Cancel = true;
            stopRequested.Set();
        };
        Console.CancelKeyPress += onCancel;
        using var onTerm = System.Runtime.InteropServices.PosixSignalRegistration.Create(
            System.Runtime.InteropServices.PosixSignal.SIGTERM, c =>
            {
                c.Cancel = true;
                stopRequested.Set();
            });
        try
        {
            service.Create(_configurator.Settings);
            var context = new HostStartContext();
            service.BeforeStarting(context);
            var start = Task.Run(() => service.Start(this));
            if (!start.Wait(_configurator.StartTimeout + context.AdditionalTime) || !start.Result)
            {
                Console.Error.WriteLine("The service did not start.");
                return TopshelfExitCode.ServiceControlRequestFailed;
            }

            stopRequested.Wait();
            var stop = Task.Run(service.Stop);
            return stop.Wait(_configurator.StopTimeout)
                ? TopshelfExitCode.Ok
                : TopshelfExitCode.ServiceControlRequestFailed;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
            return TopshelfExitCode.AbnormalExit;
        }
        finally
        {
            Console.CancelKeyPress -= onCancel;
        }
    }
}
