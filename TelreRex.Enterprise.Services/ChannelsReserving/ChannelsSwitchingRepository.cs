using System.Diagnostics.CodeAnalysis;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Services.ChannelsReserving;

/// <summary>
/// The replacements in force, kept in memory and saved to the state storage after each change,
/// so a restart can read them back (LoadAsync).
/// </summary>
public sealed class ChannelsSwitchingRepository(IChannelsReservingStateStorage storage,
    IReportersFactory reportersFactory) : IChannelsSwitchingRepository
{
    private readonly object _syncRoot = new();
    private readonly SemaphoreSlim _saveLock = new(1, 1);
    private List<ChannelReplacement> _replacements = [];

    public async Task LoadAsync(CancellationToken cancellationToken)
    {
        using var reporter = reportersFactory.CreateRepositoryReporter();
        var state = await storage.ReadStateAsync(reporter, cancellationToken);
        lock (_syncRoot)
            _replacements = state?.ToList() ?? [];
    }

    public void AddSwitching(ChannelReplacement reserving)
    {
        lock (_syncRoot)
            _replacements.Add(reserving);
        Save();
    }

    public void RemoveSwitching(ChannelId<VideoServerId> reservedChannel, ChannelId<VideoServerId> backupChannel)
    {
        lock (_syncRoot)
            _replacements.RemoveAll(r => r.ReservedChannel.Equals(reservedChannel) && r.BackupChannel.Equals(backupChannel));
        Save();
    }

    public IReadOnlyList<ChannelReplacement> GetAllReserving()
    {
        lock (_syncRoot)
            return _replacements.ToList();
    }

    public bool TryGetReservingFor(ChannelId<VideoServerId> channelId, [NotNullWhen(true)] out ChannelReplacement? replacement)
    {
        lock (_syncRoot)
            replacement = _replacements.FirstOrDefault(r => r.ReservedChannel.Equals(channelId) || r.BackupChannel.Equals(channelId));
        return replacement != null;
    }

    /// <summary>
    /// Saves run one at a time and each takes the state as it is then, so the last save holds the
    /// latest state.
    /// </summary>
    private void Save() =>
        _ = Task.Run(async () =>
        {
            await _saveLock.WaitAsync();
            using var reporter = reportersFactory.CreateRepositoryReporter();
            try
            {
                await storage.WriteStateAsync(GetAllReserving(), reporter, CancellationToken.None);
            }
            catch (Exception ex)
            {
                reporter.UnknownError(ex);
            }
            finally
            {
                _saveLock.Release();
            }
        });
}
