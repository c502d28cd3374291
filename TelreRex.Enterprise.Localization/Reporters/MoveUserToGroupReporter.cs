/*
 * Reports failures when moving a user into a group. It inherits the user-level reporting of
 * UserOperationReporter, including user-not-found, and adds a missing-group case.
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
 internal class MoveUserToGroupReporter
         : UserOperationReporter,
           IMoveUserToGroupReporter
 {
  public MoveUserToGroupReporter(ILogger logger, 
                                 IErrorsCollector? errors = null, 
                                 LogLevel logLevel = LogLevel.Error,
                                 IDisposable? logScope = null)
                               : base(logger,
                                      errors,
                                      logLevel,
                                      logScope)
  {
  }

  public void UserGroupNotFound()
    {
     // This uses the same text and 404 as the group reporters. It is repeated because this class
     // derives from the user reporter rather than UserGroupOperationReporter.
     AddError(Resource.UserGroupNotFound, 404);
    }
 }
