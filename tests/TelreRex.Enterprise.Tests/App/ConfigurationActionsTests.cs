/*
 * Each test runs inside AppHost.RunAsync's callback, logs in as the admin first, and then drives
 * the started program only through its HTTP API. It checks status codes and reads new ids from the
 * JSON replies. Each test uses a database name of its own. Group and list names carry a fresh
 * suffix so they can't clash with rows already stored there. The analytics test also starts a
 * small ASP.NET Core app of its own, so the program has a live address to connect to. It then
 * deletes rows straight through Npgsql to see how the program's watcher reacts.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Xunit;

namespace TelreRex.Enterprise.Tests.App;

/// <summary>
/// The admin's actions on analytics servers, user groups and to-do lists, through the started program.
/// </summary>
public sealed class ConfigurationActionsTests
{
    /// <summary>
    /// This database name is also used for the direct Npgsql connection that deletes rows behind
    /// the program's back, so both must point at the same database.
    /// </summary>
    private const string DataBaseName = "telrerex_analytics_servers_tests";

    /// <summary>
    /// This test follows one analytics server through its whole life: refused, connected, refused
    /// again as a duplicate, re-addressed, removed, reconnected, and finally dropped after its row
    /// is deleted in the database.
    /// </summary>
    [Fact]
    public async Task Admin_connects_an_analytics_server_which_is_listed_until_removed()
    {
        var serverId = Guid.NewGuid();
        // With await using, the analytics app is disposed only after RunAsync has stopped the
        // program, so it keeps answering for the whole test.
        await using var analytics = await StartAnalyticsServerAsync(serverId, "secret");
        await AppHost.RunAsync(DataBaseName, async (_, client) =>
        {
            await AppHost.LogInAdminAsync(client);

            // The analytics app answers 401 to a wrong password. The program is expected to report
            // that to the admin as 400 rather than pass the 401 on.
            var refused = await client.PostAsJsonAsync("api/analyticsServers", new { address = analytics.Urls.Single(), password = "wrong" });
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);

            var connected = await client.PostAsJsonAsync("api/analyticsServers", new { address = analytics.Urls.Single(), password = "secret" });
            connected.EnsureSuccessStatusCode();
            // The request carries no id; the id can only come from the analytics app's info reply.
            // A matching serverId therefore shows the program read that reply.
            Assert.Equal(serverId.ToString(), (string?)JsonNode.Parse(await connected.Content.ReadAsStringAsync())!["id"]);
            Assert.Contains(serverId.ToString(), await client.GetStringAsync("api/availableAnalyticsServers"));
            // Connecting the same server a second time gives 409, and the first entry stays
            // listed.
            var again = await client.PostAsJsonAsync("api/analyticsServers", new { address = analytics.Urls.Single(), password = "secret" });
            Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);
            Assert.Contains(serverId.ToString(), await client.GetStringAsync("api/availableAnalyticsServers"));

            // Re-pointing the server to the same address is accepted with 204; the server id in
            // the route is the key.
            var moved = await client.PatchAsJsonAsync($"api/analyticsServers/{serverId}/address", new { address = analytics.Urls.Single() });
            Assert.Equal(HttpStatusCode.NoContent, moved.StatusCode);

            Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"api/analyticsServers/{serverId}")).StatusCode);
            Assert.DoesNotContain(serverId.ToString(), await client.GetStringAsync("api/availableAnalyticsServers"));
            // Once the server is removed its id is unknown, so the same address change now gets
            // 404.
            var unknown = await client.PatchAsJsonAsync($"api/analyticsServers/{serverId}/address", new { address = analytics.Urls.Single() });
            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);

            // A row deleted in the database is followed by the watcher's next check (every 30 s).
            (await client.PostAsJsonAsync("api/analyticsServers", new { address = analytics.Urls.Single(), password = "secret" })).EnsureSuccessStatusCode();
            // This opens a connection with the same fallback host and port as AppHost, and sets
            // Database to this test's database. That makes the delete hit the tables the program
            // reads.
            await using (var connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("TELREREX_TEST_DB")
                ?? "Host=127.0.0.1;Port=55432;Username=postgres") { Database = DataBaseName }.ConnectionString))
            {
                await connection.OpenAsync();
                // This deletes every analytics server row, so the program learns of the removal
                // only through the database, not through its API.
                await new NpgsqlCommand("DELETE FROM \"AnalyticsServerConfigurations\"", connection).ExecuteNonQueryAsync();
            }

            // The loop polls once a second, up to 40 times (about 40 s), which covers one 30 s
            // check with room to spare. It stops early once the id is gone; if the id never goes,
            // the assert after it fails.
            for (var i = 0; i < 40 && (await client.GetStringAsync("api/availableAnalyticsServers")).Contains(serverId.ToString()); i++)
                await Task.Delay(TimeSpan.FromSeconds(1));
            Assert.DoesNotContain(serverId.ToString(), await client.GetStringAsync("api/availableAnalyticsServers"));
        });
    }

    /// <summary>
    /// This test builds a two-level tree, a root parent and a subgroup, to check renaming, name
    /// conflicts, moving a user in, refused deletes and moving a group to the root.
    /// </summary>
    [Fact]
    public Task Admin_adds_renames_and_deletes_a_user_group_and_moves_a_user_into_it() =>
        AppHost.RunAsync("telrerex_user_groups_tests", async (_, client) =>
        {
            await AppHost.LogInAdminAsync(client);
            // The fresh suffix keeps every group and user name unique per run, so names can't
            // clash with ones already stored in the database.
            var suffix = Guid.NewGuid().ToString("N");

            // A null parentGroupId creates the group at the root. The reply's status isn't checked
            // here; its id is read directly.
            var parent = await client.PostAsJsonAsync("api/userGroups", new { name = "Guards " + suffix, parentGroupId = (Guid?)null });
            var parentId = (string)JsonNode.Parse(await parent.Content.ReadAsStringAsync())!["id"]!;
            var added = await client.PostAsJsonAsync("api/userGroups", new { name = "Shift " + suffix, parentGroupId = parentId });
            added.EnsureSuccessStatusCode();
            var groupId = (string)JsonNode.Parse(await added.Content.ReadAsStringAsync())!["id"]!;
            // A rename leaves the group where it is.
            var renamed = await client.PatchAsJsonAsync($"api/userGroups/{groupId}", new { name = "Night shift " + suffix });
            Assert.Equal(HttpStatusCode.NoContent, renamed.StatusCode);
            // With objectGuid, the tree call lists that group's contents, so the new name must
            // appear under the parent.
            Assert.Contains("Night shift " + suffix, await client.GetStringAsync($"api/users/tree?objectGuid={parentId}"));
            // A name another group holds is refused as taken.
            var taken = await client.PatchAsJsonAsync($"api/userGroups/{groupId}", new { name = "Guards " + suffix });
            Assert.Equal(HttpStatusCode.Conflict, taken.StatusCode);

            // The new user's id from the reply is what the move into the group and the later
            // delete use.
            var user = await client.PostAsJsonAsync("api/users", new { userName = "guard" + suffix, password = "pw" });
            user.EnsureSuccessStatusCode();
            var userId = (string)JsonNode.Parse(await user.Content.ReadAsStringAsync())!["id"]!;
            // The target group goes in the query string and the body is empty; 204 is expected.
            var moved = await client.PatchAsync($"api/users/{userId}/group?groupId={groupId}", null);
            Assert.Equal(HttpStatusCode.NoContent, moved.StatusCode);
            Assert.Contains(userId, await client.GetStringAsync($"api/users/tree?objectGuid={groupId}"));

            // A group that holds a user or a subgroup can't be deleted; once they are gone it can.
            Assert.Equal(HttpStatusCode.BadRequest, (await client.DeleteAsync($"api/userGroups/{groupId}")).StatusCode);
            // The parent is refused as well, because it still holds the subgroup, even though the
            // user sits in the subgroup.
            Assert.Equal(HttpStatusCode.BadRequest, (await client.DeleteAsync($"api/userGroups/{parentId}")).StatusCode);
            // Deleting the user empties the subgroup, but the parent still holds the subgroup
            // until the move below.
            Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"api/users/{userId}")).StatusCode);
            // Moved to the root, the subgroup leaves its parent.
            var toRoot = await client.PatchAsJsonAsync($"api/userGroups/{groupId}", new { parentGroupId = (Guid?)null });
            Assert.Equal(HttpStatusCode.NoContent, toRoot.StatusCode);
            // Without objectGuid, the tree call lists the root, where the subgroup now sits.
            Assert.Contains("Night shift " + suffix, await client.GetStringAsync("api/users/tree"));
            Assert.DoesNotContain("Night shift " + suffix, await client.GetStringAsync($"api/users/tree?objectGuid={parentId}"));
            // The parent is now empty, so it can go; the subgroup, at the root and empty, goes
            // after it.
            Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"api/userGroups/{parentId}")).StatusCode);
            Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"api/userGroups/{groupId}")).StatusCode);
        });

    /// <summary>
    /// This test passes the EventsHandling feature flag at the end, which the other two tests in
    /// this class don't set.
    /// </summary>
    [Fact]
    public Task Admin_adds_a_to_do_list_and_gives_it_to_a_trigger() =>
        AppHost.RunAsync("telrerex_to_do_lists_tests", async (_, client) =>
        {
            await AppHost.LogInAdminAsync(client);

            // A name made only of whitespace is refused with 400, so a blank name counts as
            // missing.
            var blank = await client.PostAsJsonAsync("api/eventsHandling/config/toDoLists", new { name = " ", actions = Array.Empty<string>() });
            Assert.Equal(HttpStatusCode.BadRequest, blank.StatusCode);
            var added = await client.PostAsJsonAsync("api/eventsHandling/config/toDoLists", new { name = "Fire", actions = new[] { "Call", "Check" } });
            added.EnsureSuccessStatusCode();
            var listId = (string)JsonNode.Parse(await added.Content.ReadAsStringAsync())!["id"]!;

            // Triggers live inside a group, so a group is made first, with a unique name.
            var group = await client.PostAsJsonAsync("api/eventsHandling/config/groups", new { name = "Fire alarms " + Guid.NewGuid().ToString("N") });
            group.EnsureSuccessStatusCode();
            var groupId = (string)JsonNode.Parse(await group.Content.ReadAsStringAsync())!["id"]!;
            // The bodies are polymorphic: $type picks the request kind and the channel id kind.
            // The channel's server id is a new Guid that no connected server has, and the trigger
            // is still expected to be accepted. silenceTime is TimeSpan text, ten seconds here.
            var trigger = await client.PostAsJsonAsync($"api/eventsHandling/config/groups/{groupId}/triggers", new JsonObject
            {
                ["$type"] = "AddAnalyticsServerEventTriggerRequest", ["name"] = "Smoke", ["eventKind"] = "Motion",
                ["channels"] = new JsonArray(new JsonObject { ["$type"] = "AnalyticsServerChannelId", ["serverId"] = Guid.NewGuid().ToString(), ["index"] = 0 }),
                ["severity"] = "High", ["silenceTime"] = "00:00:10", ["toDoListId"] = listId,
            });
            trigger.EnsureSuccessStatusCode();
            // The reply embeds the to-do list itself, so its name can be read straight off the
            // trigger.
            Assert.Equal("Fire", (string?)JsonNode.Parse(await trigger.Content.ReadAsStringAsync())!["toDoList"]!["name"]);
            // A rename keeps the list, and the history offers the trigger.
            var triggerId = (string)JsonNode.Parse(await trigger.Content.ReadAsStringAsync())!["id"]!["id"]!;
            // The trigger id sits inside a nested id object. The PATCH sends only a new name, and
            // the reply must still carry the list, so fields the update leaves out are kept.
            var renamed = await client.PatchAsJsonAsync($"api/eventsHandling/config/groups/{groupId}/triggers/{triggerId}",
                new JsonObject { ["$type"] = "UpdateAnalyticsServerEventTriggerRequest", ["name"] = "Smoke 2" });
            Assert.Equal("Fire", (string?)JsonNode.Parse(await renamed.Content.ReadAsStringAsync())!["toDoList"]!["name"]);
            Assert.Contains(triggerId, await client.GetStringAsync("api/eventsHandling/history/availableTriggers"));

            // Removing a list in use takes it from the trigger.
            Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"api/eventsHandling/config/toDoLists/{listId}")).StatusCode);
            // After removal the list itself is gone (404), while the trigger that used it stays.
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"api/eventsHandling/config/toDoLists/{listId}")).StatusCode);
            var triggers = JsonNode.Parse(await client.GetStringAsync($"api/eventsHandling/config/groups/{groupId}/triggers"))!.AsArray();
            Assert.Null(Assert.Single(triggers)!["toDoList"]);
        }, new JsonObject { ["FeatureManagement"] = new JsonObject { ["EventsHandling"] = true } });

    /// <summary>
    /// An analytics server on 127.0.0.1 as the watcher asks it: login, info and key.
    /// </summary>
    private static async Task<WebApplication> StartAnalyticsServerAsync(Guid id, string password)
    {
        // Port 0 lets the operating system choose a free port. The bound address is read back from
        // Urls after start, and the test uses it as the server's address.
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        // Only the given password gets the fixed token; any other password gets 401.
        app.MapPost("/api/auth", (JsonObject body) =>
            (string?)body["password"] == password ? Results.Ok(new { token = "token" }) : Results.Unauthorized());
        // The info reply reports the id the test expects back, one channel at index 0, and the
        // current time.
        app.MapGet("/api/info", () => new
        {
            id, apiVersion = "1.0", title = "Analytics", time = DateTime.Now, channels = new[] { new { index = 0, title = "Gate" } },
        });
        app.MapGet("/api/key", () => new { key = Convert.ToBase64String(new byte[32]) });
        // The app is started before it returns, so the caller can read its address at once; the
        // caller owns and disposes it.
        await app.StartAsync();
        return app;
    }
}
