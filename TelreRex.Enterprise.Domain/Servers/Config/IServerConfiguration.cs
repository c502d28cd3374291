/*
 * Read-only server settings: id, password and last known title; covariant in the id type.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.Servers.Config;

public interface IServerConfiguration<out TId> where TId : IServerId
{
    TId ServerId { get; }

    string Password { get; }

    string LastKnownTitle { get; }
}
