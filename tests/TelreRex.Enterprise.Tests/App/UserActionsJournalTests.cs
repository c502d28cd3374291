using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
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
    public Task Admin_reads_a_users_login_from_the_journal_filtered_by_user() =>
        AppHost.RunAsync("telrerex_user_actions_tests", async (host, client) =>
        {
            // Nothing in the program sets the journal's depth yet; with none, the storage writes nothing.
            var repository = host.Services.GetRequiredService<IUserActionsRepository>();
            repository.UpdateSettings(TimeSpan.FromDays(1));
            using var reporter = ServiceReportersFactory<UserActionsJournalTests>.Create(host.Services.GetRequiredService<ILoggerFactory>()).CreateCommonReporter();
            var server = new VideoServerId(Guid.NewGuid());
            var user = "operator-" + Guid.NewGuid().ToString("N");
            await repository.WriteAsync(new UserLoggedInAction(DateTime.Now, server, null, user, "127.0.0.3"), reporter, CancellationToken.None);
            await repository.WriteAsync(new UserLoggedInAction(DateTime.Now, server, null, "other-" + user[9..], "127.0.0.4"), reporter, CancellationToken.None);

            await AppHost.LogInAdminAsync(client);

            var response = await client.PostAsJsonAsync("api/userActions", new { userName = user });
            response.EnsureSuccessStatusCode();
            var action = Assert.Single(JsonNode.Parse(await response.Content.ReadAsStringAsync())!.AsArray())!;
            Assert.Equal("UserLoggedInAction", (string?)action["$type"]);
            Assert.Equal(user, (string?)action["userName"]);
            Assert.Equal("127.0.0.3", (string?)action["userAddress"]);
        });
}
