/*
 * The program runs with its domination listener on a free loopback port. A StandInVideoServer
 * connects to that port and is approved with its password. The test then checks that the server's
 * local login and logout reach the user actions journal, filtered by server and address, and leave
 * with the server. Steps that depend on background work are polled with WaitFor rather than
 * asserted at once.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using VideoServerStandIn;
using Xunit;

namespace TelreRex.Enterprise.Tests.App;

/// <summary>
/// The users actions journal of the started program: a stand-in video server's logins and logouts,
/// read by the admin at api/userActions.
/// </summary>
public sealed class UserActionsJournalTests
{
    [Fact]
    public async Task A_users_login_and_logout_are_journaled_with_the_address_and_go_with_the_server()
    {
        using var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        var listener = (IPEndPoint)port.LocalEndpoint;
        port.Stop();
        var sections = new JsonObject
        {
            ["DominationListener"] = new JsonObject { ["Address"] = "127.0.0.1", ["Port"] = listener.Port },
            ["ArchiveDepthDays"] = new JsonObject { ["UserActions"] = 1 },
        };
        await AppHost.RunAsync("telrerex_user_actions_tests", async (_, client) =>
        {
            await AppHost.LogInAdminAsync(client);
            // This gives 32 upper-case hex digits, fresh per run, used as the video server id.
            var inn = Guid.NewGuid().ToString("N").ToUpperInvariant();
            using var standIn = new StandInVideoServer(inn, "Stand-in", "masterkey", ["Gate"], ["operator"]);
            await standIn.ConnectAsync(listener, CancellationToken.None);
            // The server first appears in the new list; posting its password confirms it, and it
            // must then be listed as connected.
            await WaitFor(async () => (await client.GetStringAsync("api/videoServers/new")).Contains(inn));
            (await client.PostAsJsonAsync($"api/videoServers/{inn}", new { password = "masterkey" })).EnsureSuccessStatusCode();
            await WaitFor(async () => JsonNode.Parse(await client.GetStringAsync("api/videoServers"))!.AsArray()
                .Any(s => (string?)s!["serverId"] == inn && (bool)s["connected"]!));

            async Task<JsonArray> ReadAsync(object filter)
            {
                var response = await client.PostAsJsonAsync("api/userActions", filter);
                response.EnsureSuccessStatusCode();
                return JsonNode.Parse(await response.Content.ReadAsStringAsync())!.AsArray();
            }

            await standIn.LocalLoginAsync("operator");
            await WaitFor(async () => (await ReadAsync(new { serverId = inn, address = "127.0.0.1" })).Count == 1);
            await standIn.LocalLogoutAsync("operator");
            await WaitFor(async () => (await ReadAsync(new { serverId = inn, address = "127.0.0.1" })).Count == 2);
            var actions = await ReadAsync(new { serverId = inn });
            Assert.Equal(["UserLoggedInAction", "UserLoggedOutAction"], actions.Select(a => (string?)a!["$type"]));
            Assert.All(actions, a => Assert.Equal(("operator", "127.0.0.1"), ((string?)a!["userName"], (string?)a["userAddress"])));
            // The same server with another address matches neither entry.
            Assert.Empty(await ReadAsync(new { serverId = inn, address = "127.0.0.2" }));

            // Removing the server's configuration removes its journal.
            (await client.DeleteAsync($"api/videoServers/{inn}")).EnsureSuccessStatusCode();
            await WaitFor(async () => (await ReadAsync(new { serverId = inn })).Count == 0);
        }, sections);
    }

    /// <summary>
    /// The probe runs up to 100 times, 100 ms apart (about 10 s), and stops early on success; one
    /// last probe decides the assert.
    /// </summary>
    private static async Task WaitFor(Func<Task<bool>> probe)
    {
        for (var i = 0; i < 100 && !await probe(); i++)
            await Task.Delay(100);
        Assert.True(await probe());
    }
}
