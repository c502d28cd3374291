/*
 * Declares no reports of its own, so building the report can only record what CommonReporter
 * offers, under the IReportBuilderReporter interface.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Localization.Properties;
using System;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Failures while the alarm handling report is built: the common errors only.
/// </summary>
internal class ReportBuilderReporter
        : CommonReporter,
          IReportBuilderReporter
{
    /// <summary>
    /// Passes every argument on unchanged. With the defaults, the collector and scope are null and
    /// the level is Error.
    /// </summary>
    public ReportBuilderReporter(ILogger logger,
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
