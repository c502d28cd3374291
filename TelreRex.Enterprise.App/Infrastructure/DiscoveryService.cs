/*
 * Advertises this server on the local network over SSDP and serves the XML device description for
 * each advertised address. As a hosted background service, it waits for the application to start,
 * reads the addresses the web server listens on and builds one Publisher per concrete IP. Wildcard
 * bindings are expanded to every address on each up Ethernet interface. Once the publisher list is
 * stored, a completion source is set so that TryGetXmlDescriptionAsync can look up a description
 * by IP. Each publisher then announces its root device through Rssdp.
 */
#nullable disable
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Api.Providers;
using Rssdp;
using Rssdp.Infrastructure;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace TelreRex.Enterprise.App.Infrastructure
{
    public class DiscoveryService : BackgroundService, IDiscoveryService
    {
        private readonly Microsoft.AspNetCore.Hosting.Server.IServer _server;
        private readonly IHostApplicationLifetime _hostApplicationLifetime;
        private readonly ILogger<DiscoveryService> _logger;
        private readonly SsdpDescription _description;
        /// <summary>
        /// Assigned once, as a whole list, in ExecuteAsync before the completion source is set, so
        /// readers that await that signal see the finished list.
        /// </summary>
        private IReadOnlyList<Publisher> _publishers = Array.Empty<Publisher>();
        /// <summary>
        /// Gates TryGetXmlDescriptionAsync until the publishers are built. If it is never set,
        /// callers wait until their own token cancels.
        /// </summary>
        private readonly TaskCompletionSource _initCompletionSource = new TaskCompletionSource();

        public DiscoveryService(
            Microsoft.AspNetCore.Hosting.Server.IServer server,
            IHostApplicationLifetime hostApplicationLifetime,
            IOptions<SsdpDescription> options,
            ILogger<DiscoveryService> logger)
        {
            _server = server;
            _hostApplicationLifetime = hostApplicationLifetime;
            _logger = logger;
            _description = options.Value;
            // When no Uuid is configured, the default value is replaced by a hash of the machine
            // name, so the same host keeps the same device id across restarts.
            if (_description.Uuid == default)
            {
                _description.Uuid = GetMd5FromMachineName();
            }
        }

        public async Task<string> TryGetXmlDescriptionAsync(IPAddress ipAddress, CancellationToken cancellationToken)
        {
            // Waits until ExecuteAsync has built the publishers; throws if cancellationToken fires
            // first.
            await _initCompletionSource.Task.WaitAsync(cancellationToken);
            if (ipAddress.IsIPv4MappedToIPv6)
            {
                ipAddress = ipAddress.MapToIPv4();
            }
            // Returns null when no publisher was created for that address.
            return _publishers.FirstOrDefault(r =>
                object.Equals(r.IpAddress, ipAddress)
            )?.XmlDescription;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // The server address list is read after ApplicationStarted, once the server has bound
            // its endpoints.
            var startup = await WaitForAppStartupAsync(_hostApplicationLifetime, stoppingToken);
            if (!startup)
            {
                return;
            }

            // Interface enumeration runs only if some binding is a wildcard. It runs at most once,
            // even when both the IPv4 and IPv6 wildcards are bound.
            var lazyIPs = new Lazy<IReadOnlyList<IPAddress>>(() =>
            {
                var ips = NetworkInterface
                    .GetAllNetworkInterfaces()
                    .Where(i => i.OperationalStatus == OperationalStatus.Up)
                    .Where(i => i.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                    .SelectMany(i => i.GetIPProperties().UnicastAddresses)
                    .Select(a => a.Address)
                    .Where(a => a.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6)
                    .ToArray();
                // An empty result is only logged; wildcard bindings then produce no publishers.
                if (ips.Length == 0)
                {
                    _logger.LogError("Для работы сервиса обнаружения сервера Enterprise необходим хотя бы один сетевой интерфейс");
                }
                return ips;
            });

            var uris = _server.Features.GetRequiredFeature<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()
                .Addresses
                .Select(address => new Uri(address))
                .ToArray();

            var publishers = new List<Publisher>(uris.Length);
            foreach (var uri in uris)
            {
                // Hosts that are not IP literals, such as localhost or a machine name, are skipped
                // and get no publisher.
                if (IPAddress.TryParse(uri.Host, out var address))
                {
                    if (object.Equals(address, IPAddress.Any) || object.Equals(address, IPAddress.IPv6Any))
                    {
                        foreach (var ip in lazyIPs.Value)
                        {
                            publishers.Add(new Publisher(ip, uri.Port, _description));
                        }
                    }
                    else
                    {
                        publishers.Add(new Publisher(address, uri.Port, _description));
                    }
                }
            }
            // The list is stored before the signal so waiting readers never see it half built.
            _publishers = publishers;
            _initCompletionSource.SetResult();
            foreach (var publisher in publishers)
            {
                // Announcements go out after the signal, so description requests may be answered
                // before a device has been announced.
                publisher.Publish(_logger);
            }
        }

        private static async Task<bool> WaitForAppStartupAsync(IHostApplicationLifetime lifetime, CancellationToken stoppingToken)
        {
            var startedSource = new TaskCompletionSource();
            // Registering on an already cancelled token runs the callback immediately, so the wait
            // cannot miss a start that has already happened.
            var reg = lifetime.ApplicationStarted.Register(() => startedSource.SetResult());
            try
            {
                await startedSource.Task.WaitAsync(stoppingToken);
                return true;
            }
            finally
            {
                // Unregisters the callback whether the wait completed or was cancelled.
                await reg.DisposeAsync();
            }
        }

        private static Guid GetMd5FromMachineName()
        {
            // The 16-byte MD5 of the UTF-8 machine name fills a Guid exactly, so the same host
            // always yields the same Uuid.
            var input = Environment.MachineName;
            var hash = MD5.HashData(Encoding.UTF8.GetBytes(input));
            return new Guid(hash);
        }

        /// <summary>
        /// Holds one SSDP root device for a single IP and port, with its XML description rendered
        /// once at construction.
        /// </summary>
        private class Publisher
        {
            private readonly SsdpRootDevice _ssdpRootDevice;

            public Publisher(IPAddress ipAddress, int port, SsdpDescription description)
            {
                IpAddress = ipAddress;
                var root = new SsdpRootDevice
                {
                    CacheLifetime = TimeSpan.FromMinutes(30),
                    FriendlyName = description.DeviceName,
                    Manufacturer = description.Manufacturer,
                    ManufacturerUrl = new(description.ManufacturerUrl),
                    ModelName = description.ModelName,
                    ModelNumber = description.ModelNumber,
                    ModelDescription = description.ModelDescription,
                    ModelUrl = new(description.ModelUrl),
                    SerialNumber = description.SerialNumber,
                    Uuid = description.Uuid.ToString(),
                    Location = new UriBuilder(Uri.UriSchemeHttp, ipAddress.ToString(), port, description.DescriptionLocationPostfix).Uri,
                    DeviceVersion = description.DeviceVersion,
                    PresentationUrl = new(description.PresentationUri, UriKind.Relative)
                };
                _ssdpRootDevice = root;
                XmlDescription = _ssdpRootDevice.ToDescriptionDocument();
            }

            public IPAddress IpAddress { get; }
            public string XmlDescription { get; }

            public void Publish(ILogger logger)
            {
                // On Windows the socket factory is bound to this publisher's own address. On other
                // platforms, or if that creation throws, a factory with a null address is used
                // instead.
                SocketFactory socketFactory = null;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    try
                    {
                        socketFactory = new SocketFactory(IpAddress.ToString());
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Error creating SocketFactory for '{IpAddress}'.", IpAddress);
                    }
                }

                var communicationsServer = new SsdpCommunicationsServer(socketFactory ?? new SocketFactory(null));
                var publisher = new SsdpDevicePublisher(communicationsServer)
                {
                    StandardsMode = SsdpStandardsMode.Relaxed
                };
                // An AddDevice failure is logged and Publish returns normally, so the loop in
                // ExecuteAsync goes on to the next address.
                try
                {
                    publisher.AddDevice(_ssdpRootDevice);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Error publishing discovery info for '{IpAddress}'.", IpAddress);
                }
            }
        }
    }
}
