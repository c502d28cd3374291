/*
 * Turns the failures of adding a group to the events handling configuration into localized
 * messages with HTTP status codes, passed to the base reporter's AddError. The constructor only
 * forwards its arguments, so the errors collector is optional, the log level defaults to Error and
 * the log scope goes to the base.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Localization.Properties;
using System;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Errors of adding a group to the events handling configuration.
/// </summary>
internal class AddConfigGroupOperationReporter
        : RepositoryReporter,
          IAddConfigGroupReporter
{
    public AddConfigGroupOperationReporter(ILogger logger,
                                           IErrorsCollector? errors = null,
                                           LogLevel logLevel = LogLevel.Error,
                                           IDisposable? logScope = null)
                                        : base(logger,
                                               errors,
                                               logLevel,
                                               logScope)
    {
    }

    /// <summary>
    /// 400 Bad Request, because the name came from the request.
    /// </summary>
    public void InvalidName(string requestName)
    {
        AddError(string.Format(Resource.InvalidConfigGroupName, requestName),
                 StatusCodes.Status400BadRequest);
    }

    /// <summary>
    /// 409 Conflict: the request is well formed but clashes with a stored group.
    /// </summary>
    public void TheSameNameAlreadyExist(string name)
    {
        AddError(string.Format(Resource.ConfigGroupAlreadyExist, name),
                 StatusCodes.Status409Conflict);
    }
}
