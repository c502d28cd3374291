/*
 * Produces an IReportersFactory for a given type argument T.
 */
namespace TelreRex.Enterprise.Domain.Reporters;

public interface IReportersFactoryFactory
{
    IReportersFactory Create<T>();
}
