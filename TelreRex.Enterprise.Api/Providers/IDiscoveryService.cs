using System.Net;

namespace TelreRex.Enterprise.Api.Providers;

/// <summary>
/// SSDP device description of this server as seen from one of its addresses.
/// </summary>
public interface IDiscoveryService
{
    /// <summary>
    /// Null when the server is not advertised on the address.
    /// </summary>
    Task<string> TryGetXmlDescriptionAsync(IPAddress ipAddress, CancellationToken cancellationToken);
}
