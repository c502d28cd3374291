/*
 * Checks that ServerConverter marks an NVR server connected with no error when its Guid is in the
 * snapshot it was built with, and not connected, with the error callback's text, when it isn't.
 * The first case relies on ids matching by their Guid, not by instance.
 */
using System.Diagnostics.CodeAnalysis;
using TelreRex.Enterprise.Api.Servers.Converters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using Xunit;

namespace TelreRex.Enterprise.Tests.Api;

public class ServerConverterTests
{
    [Fact]
    public void NvrServerInTheSnapshotIsListedConnectedWithoutError()
    {
        var guid = Guid.NewGuid();
        // The snapshot holds its own instance of the id, as the watcher builds it.
        var converter = new ServerConverter<NvrServerId>([new(new NvrServerId(guid), new ServerAddress(new Uri("nvr://empty")), "NVR 1")]);
        // This callback always sets "offline" and returns true, so the connected entry's expected
        // null LastError shows the converter doesn't take the callback's error for a server in the
        // snapshot.
        static bool LastError(NvrServerId _, [NotNullWhen(true)] out string? error) => (error = "offline") != null;

        var connected = converter.ToServersListEntry(new NvrServerIdentity(new NvrServerId(guid), "NVR 1"), LastError);
        var away = converter.ToServersListEntry(new NvrServerIdentity(new NvrServerId(Guid.NewGuid()), "NVR 2"), LastError);

        Assert.Equal((true, null), (connected.Connected, connected.LastError));
        Assert.Equal((false, "offline"), (away.Connected, away.LastError));
    }
}
