/*
 * Adds no members of its own: every report goes through CommonReporter, reaching the optional
 * errors collector with an HTTP status code and the logger at the chosen level.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Localization.Properties;
using System;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Failures while a channel's settings are read from or written to its video server: the common
/// errors only.
/// </summary>
internal class ChannelSettingsReaderWriterReporter
        : CommonReporter,
          IChannelSettingsReaderWriterReporter
{
    /// <summary>
    /// All four arguments go unchanged to the base. With no errors collector, reports are only
    /// logged; a given logScope is ended when the reporter is disposed.
    /// </summary>
    public ChannelSettingsReaderWriterReporter(ILogger logger,
                                               IErrorsCollector? errors = null,
                                               LogLevel logLevel = LogLevel.Error,
                                               IDisposable? logScope = null)
                                            : base(logger,
                                                   errors,
                                                   logLevel,
                                                   logScope)
    {
    }
}
