using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.SDK.API.VideoServersApi
{
    /// <summary>
    /// Pending connection request of a video server that is not configured yet.
    /// </summary>
    public record RequestsListEntry(DateTime Timestamp, VideoServerId ServerId, ServerAddress ServerAddress, string ServerTitle);

    /// <summary>
    /// Configured video server with its address, title and connection state.
    /// </summary>
    public record ServersListEntry(VideoServerId ServerId, ServerAddress? Address, string? Title, bool Connected, string? LastError);

    /// <summary>
    /// Configured video server with the number of channels the licence approved (null: unknown).
    /// </summary>
    public record LicensedServersListEntry(VideoServerId ServerId, ServerAddress? Address, string? Title, bool Connected, string? LastError,
                                           uint? LicenseApprovedChannels)
        : ServersListEntry(ServerId, Address, Title, Connected, LastError);

    public record ChannelDescription(uint Index, string? Title);

    public record ChannelPinDescription(uint PinId, string? Name);
}

namespace TelreRex.Enterprise.SDK.API.AnalyticsServersApi
{
    public record ServersListEntry(AnalyticsServerId ServerId, ServerAddress? Address, string? Title, bool Connected, string? LastError);

    /// <summary>
    /// Analytics server to connect: its address and the password it lets this service in with.
    /// </summary>
    public record ConnectServerRequest(Uri Address, string? Password);

    /// <summary>
    /// New address of a configured analytics server.
    /// </summary>
    public record ChangeAddressRequest(Uri Address);
}

namespace TelreRex.Enterprise.SDK.API.NvrServersApi
{
    /// <summary>
    /// Pending login of a recorder that is not configured yet; its password is not sent.
    /// </summary>
    public record RequestsListEntry(DateTime Time, NvrServerId ServerId, string Title);

    public record ServersListEntry(NvrServerId ServerId, string? Title, bool Connected, string? LastError);
}

namespace TelreRex.Enterprise.SDK.API.ChannelsReservingApi
{
    using TelreRex.Enterprise.SDK.API.VideoServersApi;

    /// <summary>
    /// Reserving channel with its titles and its priority.
    /// </summary>
    public record ReservingChannelDescription(VideoServerId ServerId, uint ChannelIndex, string? ServerTitle, string? ChannelTitle, int Priority);

    /// <summary>
    /// Reserving channel as the configuration sets it.
    /// </summary>
    public record ReservingChannelConfig(VideoServerId ServerId, uint ChannelIndex, int Priority);

    /// <summary>
    /// Video server with the channels that matched a search.
    /// </summary>
    public record FilteredVideoServersTreeItem(VideoServerId ServerId, ServerAddress? Address, string? Title, bool Connected, string? LastError,
                                               IReadOnlyList<ChannelDescription> Channels);
}
