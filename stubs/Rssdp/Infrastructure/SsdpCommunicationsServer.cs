// Stand-in for the Rssdp package: SSDP transport on one local address (port 1900).
// It listens for unicast requests on that address; it joins the SSDP multicast group and sends
// multicast only when the address's interface supports multicast (loopback does not).
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace Rssdp.Infrastructure;

/// <summary>
/// Start binds a unicast socket and also a second socket joined to the SSDP group, the second only
/// for an IPv4 address on a running, non-loopback, multicast-capable interface. Each socket runs a
/// receive loop that passes the text, the sender and a group flag to the callback until Dispose
/// cancels it. SendMulticastAsync does nothing without the group socket, and SendAsync needs Start
/// to have run first.
/// </summary>
public sealed class SsdpCommunicationsServer : IDisposable
{
    internal const int SsdpPort = 1900;
    internal static readonly IPAddress MulticastAddress = IPAddress.Parse("239.255.255.250");

    private readonly SocketFactory _socketFactory;
    private readonly CancellationTokenSource _stop = new();
    private Socket? _unicastSocket;
    private Socket? _multicastSocket;

    public SsdpCommunicationsServer(SocketFactory socketFactory)
    {
        _socketFactory = socketFactory;
    }

    internal bool MulticastEnabled => _multicastSocket is not null;

    /// <summary>Binds to the factory's address, or to <paramref name="defaultAddress"/> when it has none.</summary>
    internal void Start(IPAddress defaultAddress, Action<string, IPEndPoint, bool> requestReceived)
    {
        if (_unicastSocket is not null) return;
        var address = _socketFactory.LocalAddress ?? defaultAddress;
        _unicastSocket = _socketFactory.CreateUdpSocket(new IPEndPoint(address, SsdpPort));
        if (address.AddressFamily == AddressFamily.InterNetwork && SupportsMulticast(address))
        {
            // Linux delivers group datagrams only to sockets bound to the group or to any address.
            var bindTo = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? address : MulticastAddress;
            _multicastSocket = _socketFactory.CreateUdpSocket(new IPEndPoint(bindTo, SsdpPort));
            _multicastSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership,
                new MulticastOption(MulticastAddress, address));
            _multicastSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface,
                address.GetAddressBytes());
            _ = ReceiveAsync(_multicastSocket, true, requestReceived);
        }
        _ = ReceiveAsync(_unicastSocket, false, requestReceived);
    }

    internal Task SendAsync(string message, IPEndPoint destination) =>
        _unicastSocket!.SendToAsync(Encoding.UTF8.GetBytes(message), SocketFlags.None, destination);

    internal Task SendMulticastAsync(string message) =>
        _multicastSocket is null
            ? Task.CompletedTask
            : _multicastSocket.SendToAsync(Encoding.UTF8.GetBytes(message), SocketFlags.None,
                new IPEndPoint(MulticastAddress, SsdpPort));

    private async Task ReceiveAsync(Socket socket, bool multicast, Action<string, IPEndPoint, bool> requestReceived)
    {
        var buffer = new byte[8192];
        EndPoint any = new IPEndPoint(socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
        while (!_stop.IsCancellationRequested)
        {
            SocketReceiveFromResult result;
            try
            {
                result = await socket.ReceiveFromAsync(buffer, SocketFlags.None, any, _stop.Token);
            }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
                return;
            }
            catch (SocketException)
            {
                continue;
            }
            requestReceived(Encoding.UTF8.GetString(buffer, 0, result.ReceivedBytes),
                (IPEndPoint)result.RemoteEndPoint, multicast);
        }
    }

    private static bool SupportsMulticast(IPAddress address) =>
        NetworkInterface.GetAllNetworkInterfaces().Any(i =>
            i.OperationalStatus == OperationalStatus.Up
            && i.NetworkInterfaceType != NetworkInterfaceType.Loopback
            && i.SupportsMulticast
            && i.GetIPProperties().UnicastAddresses.Any(a => a.Address.Equals(address)));

    public void Dispose()
    {
        _stop.Cancel();
        _unicastSocket?.Dispose();
        _multicastSocket?.Dispose();
    }
}
