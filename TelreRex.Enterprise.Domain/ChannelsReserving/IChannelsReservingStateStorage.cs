/*
 * Declares async reading and writing of the current channel replacements as one whole list.
 * WriteStateAsync receives the full state, and both methods report through IRepositoryReporter.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Domain.ChannelsReserving;

public interface IChannelsReservingStateStorage
{
    Task<IReadOnlyList<ChannelReplacement>> ReadStateAsync(
        IRepositoryReporter reporter,
        CancellationToken cancellationToken);
        
    Task WriteStateAsync(
        IReadOnlyList<ChannelReplacement> state,
        IRepositoryReporter reporter,
        CancellationToken cancellationToken);
}
