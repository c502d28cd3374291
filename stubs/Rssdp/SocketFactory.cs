// Stand-in for the Rssdp package: makes the UDP sockets, bound to the address it is given.
using System.Net;
using System.Net.Sockets;

namespace Rssdp;

public sealed class SocketFactory
{
    /// <param name="ipAddress">The local address to bind to; null leaves the choice to the publisher.</param>
    public SocketFactory(string? ipAddress)
    {
        LocalAddress = ipAddress is null ? null : IPAddress.Parse(ipAddress);
    }

    internal IPAddress? LocalAddress { get; }

    internal Socket CreateUdpSocket(IPEndPoint bindTo)
    {
        var socket = new Socket(bindTo.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Bind(bindTo);
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }
}
