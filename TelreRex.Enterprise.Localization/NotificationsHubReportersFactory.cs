/*
 * Hub reporter factory for notifications that adds no members; it only fixes the logger category
 * "NotificationsHub" for the inherited methods.
 */
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Localization.Reporters;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;

namespace TelreRex.Enterprise.Localization
{
    public class NotificationsHubReportersFactory : HubReportersFactory,
        INotificationsHubReportersFactory
    {
        public NotificationsHubReportersFactory(ILoggerFactory loggerFactory) : base(loggerFactory, "NotificationsHub")
        { }
    }
}
