/*
 * Logs a failed LDAP connection at Error through the given ILogger, appending the exception
 * message to the localized text.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Localization.Properties;
using System;

namespace TelreRex.Enterprise.Localization.Reporters
{
 /// <summary>
 /// Журнал событий
 /// </summary>
 internal sealed class LdapLogger(ILogger logger) : ILdapLogger
 {
  public void LdapConnectionFailed(Exception exception)
  {
   logger.LogError(exception, Resource.LdapConnectionFailed + ": " + exception.Message);
  }
 }
}
