namespace TelreRex.Enterprise.Storage;

/// <summary>
/// The storage as a whole: it is ready for use once InitAsync has made or brought up to date the
/// database schema.
/// </summary>
public interface IStorage
{
    Task InitAsync(CancellationToken cancellationToken = default);
}
