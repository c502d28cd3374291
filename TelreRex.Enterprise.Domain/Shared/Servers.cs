namespace TelreRex.Enterprise.Domain.Shared;

/// <summary>
/// Network address of a server; ToString() gives the stored form.
/// </summary>
public sealed record ServerAddress(Uri Uri)
{
    public override string ToString() => Uri.ToString();
}

/// <summary>
/// A connected server: its id, the address it is reached at and its title.
/// </summary>
public record ServerDescription<TServerId>(TServerId Id, ServerAddress Address, string Title) where TServerId : IServerId;

/// <summary>
/// A time interval from Start to End.
/// </summary>
public readonly record struct TimeRange(DateTime Start, DateTime End);
