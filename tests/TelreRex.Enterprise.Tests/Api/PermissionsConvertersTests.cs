/*
 * Tests two conversions of video server permissions. OverrideWith merges a
 * SetVideoServerPermissionsRequest into existing permissions, or into none.
 * RolesController.BuildServerPermissionsResponse builds an API response from stored permissions,
 * the connected server's info and cached titles, with fakes standing in for the watcher and the
 * titles cache.
 */
using TelreRex.Enterprise.Api.Servers.Converters;
using TelreRex.Enterprise.Api.UsersConfig;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.SDK.Models.PermissionsApi;
using TelreRex.Enterprise.Tests.Services;
using Xunit;

namespace TelreRex.Enterprise.Tests.Api;

public class PermissionsConvertersTests
{
    /// <summary>
    /// Two distinct channel values, so the position of each one in the results can be traced.
    /// </summary>
    private static readonly ChannelPermissions Watch = new(true, false, true, false, Permissions.Empty);
    private static readonly ChannelPermissions Full = new(true, true, true, true, new Permissions(true, false, false, false));

    [Fact]
    public void RequestOverridesOnlyWhatItSets()
    {
        // Old permissions: three Watch channels, access level 3 and TxLimit 7.
        var old = new ServerPermissions(new Permissions(true, false, false, false), new Permissions(false, true, false, false),
            [Watch, Watch, Watch], AccessLevel.FromUserFriendlyValue(3), 7);
        // The request sets only channel index 5 and the server permissions. Its null fields keep
        // the old values, as the asserts on Log, the access level and the TxLimit show.
        var request = new SetVideoServerPermissionsRequest([new VideoChannelPermissions(5, null, Full)], null,
            new Permissions(true, true, true, true), null, null);

        var result = old.OverrideWith(request);

        // The channels reach the highest requested index; unset ones between stay empty.
        Assert.Equal([Watch, Watch, Watch, null, null, Full], result.Channels);
        // Saved normalized, the unset ones grant nothing.
        Assert.Equal([Watch, Watch, Watch, ChannelPermissions.Empty, ChannelPermissions.Empty, Full], result.Normalize().Channels);
        // Trace: indices 0 to 2 keep Watch, 3 and 4 stay null, and 5 gets Full, which makes six
        // entries.
        Assert.Equal(new Permissions(true, true, true, true), result.Server);
        Assert.Equal(old.Log, result.Log);
        Assert.Equal(3, result.AccessLevelForEvents.ToUserFriendlyValue());
        Assert.Equal(7u, result.TxLimit);

        // With no old permissions, what the request leaves out falls back to nothing granted.
        var fresh = ((IServerPermissions?)null).OverrideWith(request with { Server = null });
        // With no old permissions and Server left null too, the defaults are Empty, ZeroLevel and
        // 0.
        Assert.Equal(Permissions.Empty, fresh.Server);
        Assert.Equal(AccessLevel.ZeroLevel, fresh.AccessLevelForEvents);
        Assert.Equal(0u, fresh.TxLimit);
    }

    [Fact]
    public void ResponseListsEveryChannelOfTheConnectedServerWithTitles()
    {
        var serverId = new VideoServerId(Guid.NewGuid());
        var permissions = new ServerPermissions(new Permissions(true, false, false, false), Permissions.Empty, [Full, Watch],
            AccessLevel.FromUserFriendlyValue(2), 4);
        // The fake fills args[1], the out argument of TryGetServerInfo, and reports success. Its 4
        // is what makes the response list four channels.
        var connected = Fake.Create<IConnectedVideoServersWatcher>((name, args) =>
        {
            if (name != nameof(IConnectedVideoServersWatcher.TryGetServerInfo)) return null;
            args[1] = new VideoServerInfo(4);
            return true;
        });
        // Only channel 0 has a title, and the server's title is Office.
        var titles = Fake.Create<ITitlesCache<VideoServerId>>((name, _) => name switch
        {
            nameof(ITitlesCache<VideoServerId>.GetChannelsTitlesCache) => new Dictionary<uint, string> { [0] = "Gate" },
            nameof(ITitlesCache<VideoServerId>.GetServerTitle) => "Office",
            _ => null
        });

        // The static builder is called directly, with no controller instance.
        var response = RolesController.BuildServerPermissionsResponse(serverId, permissions, connected, titles);

        Assert.Equal(new VideoServerDescription(serverId, "Office"), response.ServerDescription);
        // Trace: the server reports four channels and the permissions cover two. Entries 0 and 1
        // take Full and Watch, and entries 2 and 3 get Empty. Only entry 0 has a title; the rest
        // get null.
        Assert.Equal([new(0, "Gate", Full), new(1, null, Watch), new(2, null, ChannelPermissions.Empty), new(3, null, ChannelPermissions.Empty)],
            response.Channels);
        // An access level made by FromUserFriendlyValue(2) comes back as 2 in the response.
        Assert.Equal((permissions.Server, permissions.Log, 2, 4u),
            (response.Server, response.Log, response.AccessLevelForEvents, response.TxLimit));
    }
}
