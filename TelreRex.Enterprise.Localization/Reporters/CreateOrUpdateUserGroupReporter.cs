/*
 * Adds a duplicate-group-name error to the group reporting inherited from
 * UserGroupOperationReporter, which already covers a missing group. The constructor forwards all
 * arguments, and the error collector is optional with a default of null.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Localization.Properties;
using System;


namespace TelreRex.Enterprise.Localization.Reporters;

 internal class CreateOrUpdateUserGroupReporter
         : UserGroupOperationReporter,
           ICreateOrUpdateUserGroupReporter
 {
  public CreateOrUpdateUserGroupReporter(ILogger logger, 
                                         IErrorsCollector? errors = null, 
                                         LogLevel logLevel = LogLevel.Error,
                                         IDisposable? logScope = null)
                               : base(logger,
                                      errors,
                                      logLevel,
                                      logScope)
  {

  }

  public void UserGroupWithTheSameNameAlreadyExist(string name)
    {
     // The name is formatted into the localized template and reported with 409, the HTTP conflict
     // code.
     AddError(string.Format(Resource.UserGroupAlreadyExist, name), 409);
    }
 }
