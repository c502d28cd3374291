/*
 * Adds a case to the failures of a call that covers many video servers: a server asked to act as
 * backup while its own channels are reserved. The message names the server by id and title and is
 * recorded through the base's AddError.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Localization.Properties;
using System;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Adds the case of a server whose own channels are reserved to the servers errors.
/// </summary>
internal class ChannelReservingConfigReporter
        : ServersOperationReporter<VideoServerId>,
          IChannelReservingConfigReporter
{
    public ChannelReservingConfigReporter(ILogger logger,
                                          IErrorsCollector? errors = null,
                                          LogLevel logLevel = LogLevel.Error,
                                          IDisposable? logScope = null)
                                       : base(logger,
                                              errors,
                                              logLevel,
                                              logScope)
    {
    }

    public void VideoServerIsReserving(VideoServerId serverId, string title)
    {
        // 409 Conflict: the request clashes with the current reserving setup rather than being
        // malformed. The template gets the id as {0} and the title as {1}.
        AddError(string.Format(Resource.VideoServerIsReserving, serverId, title),
                 StatusCodes.Status409Conflict);
    }
}
