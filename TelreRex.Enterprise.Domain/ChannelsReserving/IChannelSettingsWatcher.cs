/*
 * Declares a lookup of per-channel settings of type TSettings, together with a way to replace the
 * set of channels being watched.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.ChannelsReserving;

public interface IChannelSettingsWatcher<TSettings>
{
    /// <summary>
    /// When this returns true, NotNullWhen tells the compiler that settings is non-null, so callers
    /// should read settings only after a true result.
    /// </summary>
    bool TryGetSettings(ChannelId<VideoServerId> channel, IChannelSettingsReaderWriterReporter reporter,
        [NotNullWhen(true)] out TSettings? settings);
    
    void UpdateConfig(IReadOnlyList<ChannelId<VideoServerId>> channelsToWatch);
}
