/*
 * Holds three reporters for operations on a single user. UserOperationReporter adds user-not-found
 * (404) to GuardantDecodeErrorReporter. AuthorizedUserOperationReporter extends it with an
 * unauthorized error, and UserLoginReporter with a wrong-password error, both reported as 401.
 * UserLoginReporter uses a primary constructor that forwards the same four arguments the other two
 * pass explicitly.
 */
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Localization.Properties;
using System;
using Microsoft.Extensions.Logging;


namespace TelreRex.Enterprise.Localization.Reporters
{
 /// <summary>
 /// Провести сделанные отметки в журнал записей
 /// </summary>
 internal class UserOperationReporter
         : GuardantDecodeErrorReporter,
           IUserOperationReporter
 {
  public UserOperationReporter(ILogger logger, 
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
  /// No user identity is included in the text; the variants that name the user are in
  /// UsersOperationReporter.
  /// </summary>
  public void UserNotFound()
  {
   AddError(Resource.UserNotFound, 404);
  }
 }

 internal class AuthorizedUserOperationReporter
         : UserOperationReporter,
           IAuthorizedUserOperationReporter
 {
  public AuthorizedUserOperationReporter(ILogger logger,
                                IErrorsCollector? errors = null,
                                LogLevel logLevel = LogLevel.Error,
                                IDisposable? logScope = null)
                             : base(logger,
                                    errors,
                                    logLevel,
                                    logScope)
  {
  }

  public void UserNotAuthorized()
  {
   // Reported as 401 with the shared unauthorized text.
   AddError(Resource.UnauthorizedError, 401);
  }
 }


 /// <summary>
 /// The primary constructor parameters are only forwarded to the base and are not used elsewhere in
 /// the class.
 /// </summary>
 internal class UserLoginReporter(ILogger logger, 
                                  IErrorsCollector? errors = null, 
                                  LogLevel logLevel = LogLevel.Error, 
                                  IDisposable? logScope = null)
         : UserOperationReporter(logger, 
                                 errors, 
                                 logLevel, 
                                 logScope),
           IUserLoginReporter
 {
  #region IUserLoginReporter

  public void InvalidPassword()
  {
   // This uses the same resource text and 401 as ServerLoginReporter.InvalidPassword, but applies
   // to user login.
   AddError(Resource.InvalidPassword, 401);
  }
  #endregion IUserLoginReporter
 }
}
