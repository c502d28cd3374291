/*
 * Declares three update events, one for each server kind, which the TryUpdate methods raise with a
 * server's configuration before and after a change.
 */
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Storage.Entities;

namespace TelreRex.Enterprise.Storage;

public abstract partial class BaseImplementationStorage
{
    public virtual event VideoServerUpdated? VideoServerUpdated;

    public virtual event AnalyticsServerUpdated? AnalyticsServerUpdated;

    public virtual event NvrServerUpdated? NvrServerUpdated;
}
