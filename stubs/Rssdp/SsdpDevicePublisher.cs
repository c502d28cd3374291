// Stand-in for the Rssdp package: publishes root devices, answers M-SEARCH requests and
// re-announces the devices (ssdp:alive) at half their cache lifetime where multicast is possible.
using System.Net;
using Rssdp.Infrastructure;

namespace Rssdp;

public enum SsdpStandardsMode
{
    /// <summary>Answers search requests that lack the MX header.</summary>
    Relaxed,
    /// <summary>Ignores multicast search requests without an MX header.</summary>
    Strict
}

public sealed class SsdpDevicePublisher : IDisposable
{
    private readonly SsdpCommunicationsServer _server;
    private readonly List<SsdpRootDevice> _devices = new();
    private readonly List<Timer> _timers = new();

    public SsdpDevicePublisher(SsdpCommunicationsServer communicationsServer)
    {
        _server = communicationsServer;
    }

    public SsdpStandardsMode StandardsMode { get; set; } = SsdpStandardsMode.Strict;

    /// <summary>
    /// Publishes the device. Without an address from the socket factory the server binds to the
    /// address of the device's location, so it listens only where the device is reached.
    /// </summary>
    public void AddDevice(SsdpRootDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);
        if (device.Location is null || !IPAddress.TryParse(device.Location.Host, out var locationAddress))
        {
            throw new ArgumentException("The device's Location must hold an IP address.", nameof(device));
        }

        lock (_devices) _devices.Add(device);
        _server.Start(locationAddress, OnRequest);
        if (_server.MulticastEnabled)
        {
            var period = device.CacheLifetime > TimeSpan.Zero ? device.CacheLifetime / 2 : TimeSpan.FromMinutes(15);
            lock (_timers) _timers.Add(new Timer(_ => _ = SendAliveAsync(device), null, TimeSpan.Zero, period));
        }
    }

    private static IEnumerable<string> NotificationTypes(SsdpRootDevice device) =>
        new[] { "upnp:rootdevice", device.Udn, device.FullDeviceType };

    private static string Usn(SsdpRootDevice device, string type) =>
        type == device.Udn ? device.Udn : $"{device.Udn}::{type}";

    private static string Server => $"{Environment.OSVersion.Platform}/{Environment.OSVersion.Version} UPnP/1.0 RSSDP/1.0";

    private async Task SendAliveAsync(SsdpRootDevice device)
    {
        foreach (var type in NotificationTypes(device))
        {
            var message =
                "NOTIFY * HTTP/1.1\r\n" +
                $"HOST: {SsdpCommunicationsServer.MulticastAddress}:{SsdpCommunicationsServer.SsdpPort}\r\n" +
                $"CACHE-CONTROL: max-age={(int)device.CacheLifetime.TotalSeconds}\r\n" +
                $"LOCATION: {device.Location}\r\n" +
                $"NT: {type}\r\n" +
                "NTS: ssdp:alive\r\n" +
                $"SERVER: {Server}\r\n" +
                $"USN: {Usn(device, type)}\r\n\r\n";
            try
            {
                await _server.SendMulticastAsync(message);
            }
            catch (Exception)
            {
                // The next announcement tries again.
            }
        }
    }

    private void OnRequest(string message, IPEndPoint sender, bool multicast)
    {
        var lines = message.Split("\r\n");
        if (!lines[0].StartsWith("M-SEARCH * HTTP/1.1", StringComparison.OrdinalIgnoreCase)) return;
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            if (colon > 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }

        if (!headers.TryGetValue("MAN", out var man) || man.Trim('"') != "ssdp:discover") return;
        if (!headers.TryGetValue("ST", out var searchTarget) || searchTarget.Length == 0) return;
        var maxWait = 0;
        if (headers.TryGetValue("MX", out var mx))
        {
            if (!int.TryParse(mx, out maxWait) || maxWait < 0) return;
        }
        else if (multicast && StandardsMode == SsdpStandardsMode.Strict)
        {
            return;
        }

        SsdpRootDevice[] devices;
        lock (_devices) devices = _devices.ToArray();
        var responses = new List<string>();
        foreach (var device in devices)
        {
            foreach (var type in NotificationTypes(device))
            {
                if (searchTarget == "ssdp:all" || string.Equals(searchTarget, type, StringComparison.OrdinalIgnoreCase))
                {
                    responses.Add(
                        "HTTP/1.1 200 OK\r\n" +
                        $"CACHE-CONTROL: max-age={(int)device.CacheLifetime.TotalSeconds}\r\n" +
                        $"DATE: {DateTime.UtcNow:r}\r\n" +
                        "EXT:\r\n" +
                        $"LOCATION: {device.Location}\r\n" +
                        $"SERVER: {Server}\r\n" +
                        $"ST: {type}\r\n" +
                        $"USN: {Usn(device, type)}\r\n\r\n");
                }
            }
        }

        if (responses.Count == 0) return;
        // Multicast searches are answered after a random delay of up to MX seconds (at most 5).
        var delay = multicast ? TimeSpan.FromMilliseconds(Random.Shared.Next(Math.Min(maxWait, 5) * 1000 + 1)) : TimeSpan.Zero;
        _ = Task.Run(async () =>
        {
            await Task.Delay(delay);
            foreach (var response in responses)
            {
                try
                {
                    await _server.SendAsync(response, sender);
                }
                catch (Exception)
                {
                    // The searcher may be gone; it searches again.
                }
            }
        });
    }

    public void Dispose()
    {
        lock (_timers)
        {
            foreach (var timer in _timers) timer.Dispose();
            _timers.Clear();
        }
        _server.Dispose();
    }
}
