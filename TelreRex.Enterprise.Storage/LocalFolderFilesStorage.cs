using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Storage;

/// <summary>
/// Files kept in one local folder; names are taken relative to it. A missing file and other I/O
/// failures go to the reporter, and the call then gives an empty result.
/// </summary>
public class LocalFolderFilesStorage : IFilesStorage
{
    private readonly string _folder;

    public LocalFolderFilesStorage(string folder)
    {
        _folder = folder;
    }

    public Task<IReadOnlyList<string>> EnumerateFilesAsync(string pattern, IFileOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<string> names = [];
        Run(pattern, reporter, () => names = Directory.Exists(_folder)
            ? Directory.EnumerateFiles(_folder, pattern).Select(Path.GetFileName).OfType<string>().ToArray()
            : []);
        return Task.FromResult(names);
    }

    public async Task<byte[]> ReadAllBytesAsync(string fileName, IFileOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        try
        {
            return await File.ReadAllBytesAsync(Path.Combine(_folder, fileName), cancellationToken);
        }
        catch (Exception ex) when (Report(fileName, reporter, ex))
        {
            return [];
        }
    }

    public async Task WriteAllBytesAsync(string fileName, byte[] data, IFileOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        try
        {
            Directory.CreateDirectory(_folder);
            await File.WriteAllBytesAsync(Path.Combine(_folder, fileName), data, cancellationToken);
        }
        catch (Exception ex) when (Report(fileName, reporter, ex))
        {
        }
    }

    public Task RemoveAsync(string fileName, IFileOperationReporter reporter, CancellationToken cancellationToken)
    {
        string path = Path.Combine(_folder, fileName);
        Run(fileName, reporter, () =>
        {
            if (!File.Exists(path))
                throw new FileNotFoundException(null, path);
            File.Delete(path);
        });
        return Task.CompletedTask;
    }

    private static void Run(string fileName, IFileOperationReporter reporter, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex) when (Report(fileName, reporter, ex))
        {
        }
    }

    private static bool Report(string fileName, IFileOperationReporter reporter, Exception ex)
    {
        switch (ex)
        {
            case FileNotFoundException or DirectoryNotFoundException:
                reporter.FileNotFound(fileName);
                return true;
            case IOException io:
                reporter.UnknownIOError(io);
                return true;
            case OperationCanceledException:
                reporter.OperationCanceled();
                return true;
            case UnauthorizedAccessException:
                reporter.UnknownError(ex);
                return true;
            default:
                return false;
        }
    }
}
