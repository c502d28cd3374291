/*
 * Looks up a server address by id; contravariant in the id type.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.Infrastructure;

public interface IServerAddressesCache<in TServerId> where TServerId : IServerId
{
    ServerAddress TryGetAddress(TServerId serverId);
}
