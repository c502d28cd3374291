/*
 * Base factory for hub connections: exposes the localized message texts and creates a common
 * reporter keyed by a connection id and a reporter for an authorized user identified by UserName.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using System.Runtime.CompilerServices;

namespace TelreRex.Enterprise.Domain.Reporters;

public interface IHubReportersFactory
{
    ILocalization Localization { get; }

    /// <summary>
    /// When method is omitted, the compiler passes the calling member's name; logLevel defaults to
    /// Error.
    /// </summary>
    ICommonReporter CreateCommonLogger(string connectionId,
                                       LogLevel logLevel = LogLevel.Error,
                                       [CallerMemberName] string method = "");

    IAuthorizedUserOperationReporter CreateAuthorizedUserOperationReporter(UserName userName,
                                                                           LogLevel logLevel = LogLevel.Error,
                                                                           [CallerMemberName] string method = "");
}
