/*
 * These tests check that ServerPermissions.Normalize clears any right whose prerequisite is
 * missing. The prerequisites are server connect for everything, the server's archive and setup
 * rights for the log, and a channel's own connect and archive rights for that channel and its
 * audio. Each case is built with Create from full rights and turns off one flag, so the expected
 * records show exactly what that one flag takes away.
 */
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared.Security;
using Xunit;

namespace TelreRex.Enterprise.Tests.Domain;

public class ServerPermissionsNormalizerTests
{
    private static readonly Permissions All = new(true, true, true, true);
    private static readonly ChannelPermissions AllChannel = new(true, true, true, true, All);

    /// <summary>
    /// Access level and TxLimit are fixed here, so each test varies only the server, log and
    /// channel rights. The channels array is passed through, so its length sets how many channel
    /// entries Normalize returns.
    /// </summary>
    private static ServerPermissions Create(Permissions server, Permissions log, params ChannelPermissions[] channels) =>
        new(server, log, channels, AccessLevel.MaxUserLevel, 5);

    [Fact]
    public void WithoutServerConnect_EveryRightIsCleared_ButChannelsKeepTheirCount()
    {
        // Only the server's CanConnect is off; the log and both channels start with full rights.
        var result = Create(All with { CanConnect = false }, All, AllChannel, AllChannel).Normalize();

        Assert.Equal(Permissions.Empty, result.Server);
        Assert.Equal(Permissions.Empty, result.Log);
        // Each input channel becomes ChannelPermissions.Empty rather than being dropped, so two
        // channels in still give two entries out.
        Assert.Equal([ChannelPermissions.Empty, ChannelPermissions.Empty], result.Channels);
        // The access level for events and the TxLimit of 5 pass through unchanged even when every
        // right is cleared.
        Assert.Equal((AccessLevel.MaxUserLevel, 5u), (result.AccessLevelForEvents, result.TxLimit));
    }

    [Fact]
    public void ServerAndLogRights_DependOnArchiveAndSetup()
    {
        // With the server's archive right off, the server keeps only its first two flags, the log
        // keeps only its first, and the channel loses its third flag and all but the first audio
        // flag.
        var noArchive = Create(All with { CanPlayArchive = false }, All, AllChannel).Normalize();
        Assert.Equal(new Permissions(true, true, false, false), noArchive.Server);
        Assert.Equal(new Permissions(true, false, false, false), noArchive.Log);
        Assert.Equal(new ChannelPermissions(true, true, false, true, new Permissions(true, false, false, false)),
            noArchive.Channels[0]);

        // The log depends on the server's setup right: without it the log is emptied although the
        // log itself was given everything.
        var noSetup = Create(All with { CanSetup = false }, All).Normalize();
        Assert.Equal(Permissions.Empty, noSetup.Log);

        // The log's own CanConnect also gates the rest of the log: with it off, the whole log is
        // Empty.
        var logWithoutConnect = Create(All, All with { CanConnect = false }).Normalize();
        Assert.Equal(Permissions.Empty, logWithoutConnect.Log);
    }

    [Fact]
    public void ChannelRights_DependOnChannelConnectAndArchive()
    {
        var result = Create(All, All,
            AllChannel with { CanConnect = false },
            AllChannel with { CanPlayArchive = false },
            AllChannel with { AudioPermissions = All with { CanConnect = false } }).Normalize();

        // A channel without connect loses everything, including its audio rights.
        Assert.Equal(ChannelPermissions.Empty, result.Channels[0]);
        Assert.Equal(new Permissions(true, false, false, false), result.Channels[1].AudioPermissions);
        // Audio without its own connect ends with all four flags false.
        Assert.Equal(new Permissions(false, false, false, false), result.Channels[2].AudioPermissions);
        // Even with full rights everywhere, normalized audio keeps only its first and third flags.
        // That is the baseline the other channel cases differ from.
        Assert.Equal(new ChannelPermissions(true, true, true, true, new Permissions(true, false, true, false)),
            Create(All, All, AllChannel).Normalize().Channels[0]);
    }
}
