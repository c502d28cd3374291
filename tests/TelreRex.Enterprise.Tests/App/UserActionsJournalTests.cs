using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;
using TelreRex.Enterprise.App;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Localization;
using Xunit;

namespace TelreRex.Enterprise.Tests.App;

/// <summary>
/// The users actions journal, written through the storage and read by the admin at api/userActions.
/// </summary>
public sealed class UserActionsJournalTests
{
    [Fact]
    public async Task Admin_reads_a_users_login_from_the_journal_filtered_by_user()
    {
        var db = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("TELREREX_TEST_DB")
            ?? "Host=127.0.0.1;Port=55432;Username=postgres;Database=telrerex_tests");
        var settings = new JsonObject
        {
            ["Kestrel"] = new JsonObject { ["EndPoints"] = new JsonObject { ["Http"] = new JsonObject { ["Url"] = "http://127.0.0.1:0" } } },
            ["DataBaseConnection"] = new JsonObject
            {
                ["Host"] = db.Host, ["Port"] = db.Port, ["User"] = db.Username, ["Password"] = db.Password ?? "",
                ["DataBaseName"] = "telrerex_user_actions_tests",
            },
            ["StorageScheme"] = new JsonObject { ["Users"] = "DB", ["Servers"] = "DB" },
            ["Admin"] = new JsonObject { ["Name"] = "admin", ["Password"] = "secret" },
            ["DominationListener"] = new JsonObject { ["Address"] = "127.0.0.1", ["Port"] = 0 },
            ["ProfilesStorage"] = new JsonObject { ["Folder"] = Path.GetTempPath() },
        };
        using var host = AuthService.CreateWebHostBuilderForTests(settings.ToJsonString()).Build();
        await host.StartAsync();
        try
        {
            // Nothing in the program sets the journal's depth yet; with none, the storage writes nothing.
            var repository = host.Services.GetRequiredService<IUserActionsRepository>();
            repository.UpdateSettings(TimeSpan.FromDays(1));
            using var reporter = ServiceReportersFactory<UserActionsJournalTests>.Create(host.Services.GetRequiredService<ILoggerFactory>()).CreateCommonReporter();
            var server = new VideoServerId(Guid.NewGuid());
            var user = "operator-" + Guid.NewGuid().ToString("N");
            await repository.WriteAsync(new UserLoggedInAction(DateTime.Now, server, null, user, "127.0.0.3"), reporter, CancellationToken.None);
            await repository.WriteAsync(new UserLoggedInAction(DateTime.Now, server, null, "other-" + user[9..], "127.0.0.4"), reporter, CancellationToken.None);

            var address = host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.Single();
            using var client = new HttpClient { BaseAddress = new Uri(address) };
            var login = await client.PostAsJsonAsync("api/auth/login", new { login = "admin", password = "secret" });
            login.EnsureSuccessStatusCode();
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await login.Content.ReadAsStringAsync());

            var response = await client.PostAsJsonAsync("api/userActions", new { userName = user });
            response.EnsureSuccessStatusCode();
            var action = Assert.Single(JsonNode.Parse(await response.Content.ReadAsStringAsync())!.AsArray())!;
            Assert.Equal("UserLoggedInAction", (string?)action["$type"]);
            Assert.Equal(user, (string?)action["userName"]);
            Assert.Equal("127.0.0.3", (string?)action["userAddress"]);
        }
        finally
        {
            await host.StopAsync();
        }
    }
}
