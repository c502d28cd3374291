/*
 * Whole-file storage contract: list names by pattern, then read, write or remove a file by name.
 * Each call is async and cancellable, and failures go to an IFileOperationReporter.
 */
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Domain.Infrastructure;

public interface IFilesStorage
{
    Task<IReadOnlyList<string>> EnumerateFilesAsync(string pattern, IFileOperationReporter reporter, CancellationToken cancellationToken);

    Task<byte[]> ReadAllBytesAsync(string fileName, IFileOperationReporter reporter, CancellationToken cancellationToken);

    Task WriteAllBytesAsync(string fileName, byte[] data, IFileOperationReporter reporter, CancellationToken cancellationToken);

    Task RemoveAsync(string fileName, IFileOperationReporter reporter, CancellationToken cancellationToken);
}
