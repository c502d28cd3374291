/*
 * Carries the list of channel indexes an analytics server reports.
 */
namespace TelreRex.Enterprise.Domain.Servers.Connection;

public record AnalyticsServerInfo(IReadOnlyList<uint> ChannelsIndexes);
