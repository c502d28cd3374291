/*
 * These tests pin down the text forms of the shared id and name types. They check which strings
 * each id accepts and how ids serialise as JSON values and dictionary keys. They also check how
 * ids convert back through TypeDescriptor, how UserName splits and compares, and that typed
 * channel ids equal the generic ChannelId for the same server and index.
 */
using System.ComponentModel;
using System.Text.Json;
using TelreRex.Enterprise.Domain.Shared;
using Xunit;

namespace TelreRex.Enterprise.Tests.Domain;

public class IdsAndNamesTests
{
    [Fact]
    public void VideoServerId_AcceptsHexOnly_AndKeepsUpperCase()
    {
        Assert.True(VideoServerId.TryCreate("01801019009b54d84dfc46", out var id));
        Assert.Equal("01801019009B54D84DFC46", id.ToString());
        Assert.Equal(id, VideoServerId.Parse("01801019009B54D84DFC46"));

        // Empty, null and non-hex text all fail without throwing.
        Assert.False(VideoServerId.TryCreate("", out _));
        Assert.False(VideoServerId.TryCreate(null, out _));
        Assert.False(VideoServerId.TryCreate("server-1", out _));
    }

    [Fact]
    public void GuidIds_RejectNonGuidText()
    {
        Assert.False(AnalyticsServerId.TryCreate("deadc0de", out _));
        Assert.False(NvrServerId.TryCreate("not a guid", out _));
        // UserId goes through the generic IParsable helper, so its static TryParse is exercised as
        // well.
        Assert.False(TryParse<UserId>("x"));
        Assert.True(AnalyticsServerId.TryCreate("deadc0de-4f4c-4550-5244-4f4d35444556", out var analytics));
        Assert.Equal("deadc0de-4f4c-4550-5244-4f4d35444556", analytics.ToString());
    }

    /// <summary>
    /// This calls T's static abstract TryParse with no format provider and drops the parsed value.
    /// </summary>
    private static bool TryParse<T>(string text) where T : IParsable<T> => T.TryParse(text, null, out _);

    [Fact]
    public void Ids_TravelAsPlainJsonStrings_DictionaryKeys_AndRouteValues()
    {
        var userId = new UserId(Guid.NewGuid());
        VideoServerId.TryCreate("01101019006BCD97C12875", out var serverId);
        var map = new Dictionary<VideoServerId, UserId> { [serverId!] = userId };

        var json = JsonSerializer.Serialize(map);
        // Key and value both come out as bare strings, not objects, and the map reads back equal.
        Assert.Equal($"{{\"01101019006BCD97C12875\":\"{userId}\"}}", json);
        Assert.Equal(map, JsonSerializer.Deserialize<Dictionary<VideoServerId, UserId>>(json));

        // The TypeConverter path, used when binding from text, must read the ToString output back
        // into an equal id.
        var converter = TypeDescriptor.GetConverter(typeof(NvrServerId));
        var nvrId = new NvrServerId(Guid.NewGuid());
        Assert.Equal(nvrId, converter.ConvertFromInvariantString(nvrId.ToString()));
        // Non-Guid text for a RoleId throws JsonException rather than giving some default id.
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<RoleId>("\"no\""));
    }

    [Fact]
    public void UserName_SplitsDomainAtBackslash_AndComparesIgnoringCase()
    {
        var name = UserName.Parse(@"TORLAREX\TestUser");
        Assert.Equal(("TORLAREX", "TestUser"), (name.Domain, name.Name));
        Assert.Equal(@"TORLAREX\TestUser", name.ToString());

        // A name with no backslash has an empty domain and prints without one.
        var local = UserName.Parse("admin");
        Assert.Equal(string.Empty, local.Domain);
        Assert.Equal("admin", local.ToString());

        Assert.Equal(UserName.Parse(@"torlarex\testuser"), name);
        Assert.Equal(UserName.Parse(@"torlarex\testuser").GetHashCode(), name.GetHashCode());
        Assert.NotEqual(UserName.Parse(@"OTHER\TestUser"), name);
    }

    [Fact]
    public void TypedChannelIds_EqualPlainChannelIdsOfTheSameServer()
    {
        VideoServerId.TryCreate("0A", out var serverId);
        ChannelId<VideoServerId> plain = new(serverId!, 3);
        var typed = new VideoServerChannelId(serverId!, 3);

        // Equality and hash are checked in both directions, since the two values are of different
        // types.
        Assert.Equal(plain, typed);
        Assert.Equal(typed, plain);
        Assert.Equal(plain.GetHashCode(), typed.GetHashCode());
        Assert.NotEqual(plain, new VideoServerChannelId(serverId!, 4));
    }
}
