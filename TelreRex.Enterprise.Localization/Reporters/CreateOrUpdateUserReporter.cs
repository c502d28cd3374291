/*
 * Extends user operation reporting with a duplicate-user-name error (409) and a
 * missing-target-group error (404), both reported through the inherited AddError. Constructor
 * arguments pass straight to UserOperationReporter.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Localization.Properties;
using System;


namespace TelreRex.Enterprise.Localization.Reporters;

internal class CreateOrUpdateUserReporter
        : UserOperationReporter,
          ICreateOrUpdateUserReporter
{
 public CreateOrUpdateUserReporter(ILogger logger, 
                                   IErrorsCollector? errors = null, 
                                   LogLevel logLevel = LogLevel.Error,
                                   IDisposable? logScope = null)
                       : base(logger,
                              errors,
                              logLevel,
                              logScope)
 {
 }

 public void UserWithTheSameNameAlreadyExist(UserName name)
    {
     // string.Format places the string form of the UserName into the template.
     AddError(string.Format(Resource.UserAlreadyExist, name), 409);
    }
 public void UserGroupNotFound()
 {
  // This uses the same text and 404 as UserGroupOperationReporter. It is repeated here because
  // this class derives from the user reporter, not the group one.
  AddError(Resource.UserGroupNotFound, 404);
 }
}
