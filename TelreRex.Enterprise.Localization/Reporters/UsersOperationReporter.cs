/*
 * Reports a missing user identified either by name or by id, using one localized template for
 * both. It is built directly on GuardantDecodeErrorReporter rather than UserOperationReporter, so
 * it has no parameterless UserNotFound.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Localization.Properties;
using System;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Провести сделанные отметки в журнал записей
/// </summary>
internal class UsersOperationReporter
        : GuardantDecodeErrorReporter,
          IUsersOperationReporter
{
 public UsersOperationReporter(ILogger logger, 
                               IErrorsCollector? errors = null,
                               LogLevel logLevel = LogLevel.Error,
                               IDisposable? logScope = null)
                            : base(logger,
                                   errors,
                                   logLevel,
                                   logScope)
 {
 }

 public void UserNotFound(UserName userName)
    {
     // The two overloads differ only in argument type. Each formats its value into the same
     // template and reports 404.
     AddError(string.Format(Resource.ParticularUserNotFound, userName), 404);
    }


    public void UserNotFound(UserId userId)
    {
     AddError(string.Format(Resource.ParticularUserNotFound, userId), 404);
    }

}
