/*
 * Base for the user-group reporters, built on RepositoryReporter. It adds the missing-group error
 * that the create/update and delete group reporters inherit. The error collector is optional,
 * defaults to null, and is passed to the base as is.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Localization.Properties;
using System;

namespace TelreRex.Enterprise.Localization.Reporters
{
/// <summary>
/// Провести сделанные отметки в журнал записей
/// </summary>
 internal class UserGroupOperationReporter
         : RepositoryReporter,
           IUserGroupOperationReporter
 {
  public UserGroupOperationReporter(ILogger logger, 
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
   // Reported as 404 with the plain resource text; no group name is included.
   AddError( Resource.UserGroupNotFound, 404);
  }
 }
}
