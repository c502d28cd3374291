/*
 * Hands out a ServiceReportersFactory whose loggers are categorised by TCategory. Create is
 * reachable only through IReportersFactoryFactory and returns a fresh factory on each call.
 */
using TelreRex.Enterprise.Domain.Reporters;
using Microsoft.Extensions.Logging;

namespace TelreRex.Enterprise.Localization
{
    public sealed class ReportersFactoryFactory : IReportersFactoryFactory
    {
        private readonly ILoggerFactory _loggerFactory;

        public ReportersFactoryFactory(ILoggerFactory loggerFactory)
        {
            _loggerFactory = loggerFactory;
        }

        IReportersFactory IReportersFactoryFactory.Create<TCategory>()
        {
            return ServiceReportersFactory<TCategory>.Create(_loggerFactory);
        }
    }
}
