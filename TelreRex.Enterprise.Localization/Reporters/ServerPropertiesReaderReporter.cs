/*
 * Reports, through the inherited AddError, the parts of a server's properties that cannot be
 * found. Each is a 404 with the ids written into a localized template. It derives from
 * CommonReporter directly, so it carries no storage errors.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Localization.Properties;
using System;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Reports server parts (channels, out pins, user events) that the server's properties lack.
/// </summary>
internal class ServerPropertiesReaderReporter<TServerId>
        : CommonReporter,
          IServerPropertiesReaderReporter<TServerId>
    where TServerId : IServerId
{
    public ServerPropertiesReaderReporter(ILogger logger,
                                          IErrorsCollector? errors = null,
                                          LogLevel logLevel = LogLevel.Error,
                                          IDisposable? logScope = null)
                                       : base(logger,
                                              errors,
                                              logLevel,
                                              logScope)
    {
    }

    public void ServerNotFound(TServerId serverId)
    {
        // serverId fills argument 0 of ParticularServerNotFound, so the text shows its ToString
        // result.
        AddError(string.Format(Resource.ParticularServerNotFound, serverId),
                 StatusCodes.Status404NotFound);
    }

    public void ChannelNotFound(TServerId serverId, uint channelId)
    {
        // Argument 0 is the server and argument 1 the channel number, so for channel 3 the text
        // shows both the server id and 3.
        AddError(string.Format(Resource.ChannelNotFoundTemplate, serverId, channelId),
                 StatusCodes.Status404NotFound);
    }

    public void OutPinNotFound(VideoServerId serverId, uint channelId, uint pinId)
    {
        // Three arguments in the order server, channel, pin. serverId here is a VideoServerId,
        // whatever TServerId is.
        AddError(string.Format(Resource.OutPinNotFoundTemplate, serverId, channelId, pinId),
                 StatusCodes.Status404NotFound);
    }

    public void EventNotFound(int eventId)
    {
        // Only the event number is formatted; no server id is passed.
        AddError(string.Format(Resource.EventNotFoundTemplate, eventId),
                 StatusCodes.Status404NotFound);
    }
}
