namespace TelreRex.Enterprise.Domain.Reporters;

/// <summary>
/// The web API reporters factory whose reporters log under the category T (the controller or hub
/// that asks for it).
/// </summary>
public interface ITypedWebApiReportersFactory<T> : IWebApiReportersFactory
{
}
