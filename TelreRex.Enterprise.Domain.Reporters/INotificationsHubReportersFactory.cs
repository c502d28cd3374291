namespace TelreRex.Enterprise.Domain.Reporters;

/// <summary>
/// Reporters of the notifications hub.
/// </summary>
public interface INotificationsHubReportersFactory : IHubReportersFactory
{
}
