/*
 * Records the two reserving-history failures as 500 errors through CommonReporter.AddError. That
 * call marks the reporter failed, adds the message to the errors collector when there is one and
 * logs it at the reporter's level. The messages are fixed resource texts with no arguments.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Localization.Properties;
using System;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Failures while the reserving history is written; both mean the stored history is not as
/// expected.
/// </summary>
internal class ChannelReservingReporter
        : CommonReporter,
          IChannelReservingReporter
{
    public ChannelReservingReporter(ILogger logger,
                                    IErrorsCollector? errors = null,
                                    LogLevel logLevel = LogLevel.Error,
                                    IDisposable? logScope = null)
                                 : base(logger,
                                        errors,
                                        logLevel,
                                        logScope)
    {
    }

    public void NoOneReservingRecordFoundError(ChannelId<VideoServerId> reservedChannel)
    {
        // 500, not 404: zero matching records is a fault in stored state, not in the request.
        AddError(Resource.NoOneReservingRecordFound,
                 StatusCodes.Status500InternalServerError);
    }

    public void ManyReservingRecordsFoundError(ChannelId<VideoServerId> reservedChannel)
    {
        // Two or more records for one channel are treated the same way.
        AddError(Resource.ManyReservingRecordsFound,
                 StatusCodes.Status500InternalServerError);
    }
}
