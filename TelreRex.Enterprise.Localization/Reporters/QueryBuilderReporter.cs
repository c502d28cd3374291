/*
 * Reports a filter that cannot be turned into a storage query, in addition to the storage errors
 * of RepositoryReporter.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Localization.Properties;
using System;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Adds the failures of building a storage query from the request's filter.
/// </summary>
internal class QueryBuilderReporter
        : RepositoryReporter,
          IQueryBuilderReporter
{
    public QueryBuilderReporter(ILogger logger,
                                IErrorsCollector? errors = null,
                                LogLevel logLevel = LogLevel.Error,
                                IDisposable? logScope = null)
                             : base(logger,
                                    errors,
                                    logLevel,
                                    logScope)
    {
    }

    public void BuildQueryError(string msg)
    {
        // Status 400 Bad Request, unlike the 500 and 503 of the storage errors. msg is appended
        // after the localized prefix and a colon.
        AddError(Resource.BuildQueryError + ": " + msg,
                 StatusCodes.Status400BadRequest);
    }
}
