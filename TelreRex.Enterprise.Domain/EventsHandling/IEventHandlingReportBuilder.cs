/*
 * Declares building an event handling report as a byte array from a history list. Users are
 * resolved by UserId through the async lookup that the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.EventsHandling;

public interface IEventHandlingReportBuilder
{
    Task<byte[]> CreateReportAsync(
        IReadOnlyList<HandlingEventHistoryBase> history,
        Func<UserId, CancellationToken, ValueTask<UserIdentity>> getUserAsync,
        IReportBuilderReporter reporter,
        CancellationToken cancellationToken);
}
