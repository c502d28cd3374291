/*
 * Reports that a user group cannot be deleted while it still has children. This sits on top of the
 * missing-group reporting inherited from UserGroupOperationReporter.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Localization.Properties;
using System;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Провести сделанные отметки в журнал записей
/// </summary>
 internal class DeleteUserGroupReporter
         : UserGroupOperationReporter,
           IDeleteUserGroupReporter
 {
  public DeleteUserGroupReporter(ILogger logger,
                                 IErrorsCollector? errors = null,
                                 LogLevel logLevel = LogLevel.Error,
                                 IDisposable? logScope = null)
   : base(logger,
          errors,
          logLevel,
          logScope)
  {
  }

  public void UserGroupContainsChildren()
    {
     // With no arguments, string.Format only unescapes doubled braces, and a {0} in the resource
     // would throw FormatException; the error is reported as 400.
     AddError(string.Format(Resource.UserGroupContainsChilds), 400);
    }
 }
