/*
 * Turns a video server identity into one of several API list or tree entries, using a snapshot of
 * connected server descriptions plus title and address caches. Each method looks the server up in
 * the snapshot by id. Presence there marks it as connected, and its address is preferred over the
 * cached one. The title comes from the identity's last known title, or else from the title cache.
 * Per-server extras such as the last error or the license-approved channel count come from
 * delegates supplied by the caller.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using TelreRex.Enterprise.Domain.Servers;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.SDK.API.ChannelsReservingApi;
using TelreRex.Enterprise.SDK.API.VideoServersApi;
using ApiModels = TelreRex.Enterprise.SDK.Models.PermissionsApi;
using DomainInfrastructure = TelreRex.Enterprise.Domain.Infrastructure;

namespace TelreRex.Enterprise.Api.Servers.Converters;

internal class VideoServerConverter
{
    /// <summary>
    /// Treated as the set of connected servers; every conversion scans it linearly by server id.
    /// </summary>
    private readonly IReadOnlyList<ServerDescription<VideoServerId>> _serversSnapshot;
    private readonly DomainInfrastructure.ITitlesCache<VideoServerId> _titlesCache;
    private readonly DomainInfrastructure.IServerAddressesCache<VideoServerId> _addressesCache;

    public VideoServerConverter(IReadOnlyList<ServerDescription<VideoServerId>> serversSnapshot,
        DomainInfrastructure.ITitlesCache<VideoServerId> titlesCache,
        DomainInfrastructure.IServerAddressesCache<VideoServerId> addressesCache)
    {
        _serversSnapshot = serversSnapshot;
        _titlesCache = titlesCache;
        _addressesCache = addressesCache;
    }

    public ServersListEntry ToServersListEntry(ServerIdentity<VideoServerId> identity,
        TryGetLastErrorHandler tryGetLastError)
    {
        // For a server absent from the snapshot, isConnected is false and the address comes only
        // from the address cache.
        var serverDescription = _serversSnapshot.FirstOrDefault(desc => desc.Id == identity.ServerId);
        var isConnected = serverDescription != null;
        var address = serverDescription?.Address ?? _addressesCache.TryGetAddress(identity.ServerId);
        var title = identity.LastKnownTitle ?? _titlesCache.GetServerTitle(identity.ServerId);

        // The last error is included only when the delegate returns true; otherwise the entry
        // carries null.
        return new ServersListEntry(
            identity.ServerId,
            address,
            title,
            isConnected,
            tryGetLastError(identity.ServerId, out var error) ? error : null);
    }

    /// <summary>
    /// Resolves address, title and connection the same way as ToServersListEntry and passes the
    /// caller's channel list through unchanged.
    /// </summary>
    public FilteredVideoServersTreeItem ToFilteredVideoServersTreeItem(ServerIdentity<VideoServerId> identity,
        TryGetLastErrorHandler tryGetLastError, IReadOnlyList<ChannelDescription> channels)
    {
        var serverDescription = _serversSnapshot.FirstOrDefault(desc => desc.Id == identity.ServerId);
        var isConnected = serverDescription != null;
        var address = serverDescription?.Address ?? _addressesCache.TryGetAddress(identity.ServerId);
        var title = identity.LastKnownTitle ?? _titlesCache.GetServerTitle(identity.ServerId);

        return new FilteredVideoServersTreeItem(
            identity.ServerId,
            address,
            title,
            isConnected,
            tryGetLastError(identity.ServerId, out var error) ? error : null,
            channels);
    }
    /// <summary>
    /// Runs synchronously. It adds the license-approved channel count to the usual fields.
    /// </summary>
    public LicensedServersListEntry ToLicensedServersListEntryAsync(ServerIdentity<VideoServerId> identity,
        TryGetLastErrorHandler tryGetLastError, TryGetLicenseApprovedChannelsCountHandler tryGetLicenseApprovedChannelsCount)
    {
        var serverDescription = _serversSnapshot.FirstOrDefault(desc => desc.Id == identity.ServerId);
        var serverId = identity.ServerId;
        var address = serverDescription?.Address
            ?? _addressesCache.TryGetAddress(identity.ServerId);
        var title = identity.LastKnownTitle ?? _titlesCache.GetServerTitle(identity.ServerId);
        bool isConnected = serverDescription != null;
        string? lastError = tryGetLastError(identity.ServerId, out var error) ? error : null;
        // A delegate returning true with 8 yields 8; returning false yields null rather than 0.
        uint? licenseApprovedChannels =
            tryGetLicenseApprovedChannelsCount(identity.ServerId, out var channelCount) ? channelCount : null;

        return new LicensedServersListEntry(
            serverId, address, title, isConnected, lastError, licenseApprovedChannels);
    }

    /// <summary>
    /// No error lookup here; whether the server is configured is decided by the caller and copied
    /// into the entry.
    /// </summary>
    public ApiModels.VideoServersListEntry ToVideoServersListEntry(VideoServerIdentity identity, bool isConfigured)
    {
        var serverDescription = _serversSnapshot.FirstOrDefault(desc => desc.Id == identity.ServerId);
        var isConnected = serverDescription != null;
        var address = serverDescription?.Address
            ?? _addressesCache.TryGetAddress(identity.ServerId);
        var title = identity.LastKnownTitle ?? _titlesCache.GetServerTitle(identity.ServerId);

        return new ApiModels.VideoServersListEntry(identity.ServerId, address, title, isConfigured, isConnected);
    }

    /// <summary>
    /// NotNullWhen(true) tells the compiler that error is non-null whenever the handler returns
    /// true, which is the only case the converter reads it.
    /// </summary>
    public delegate bool TryGetLastErrorHandler(VideoServerId id, [NotNullWhen(true)] out string? error);
    public delegate bool TryGetLicenseApprovedChannelsCountHandler(
        VideoServerId serverId, out uint licenseApprovedChannels);
}
