using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Npgsql;
using TelreRex.Enterprise.App;
using Xunit;

namespace TelreRex.Enterprise.Tests.App;

/// <summary>
/// The program's host, as AuthService builds it, on Kestrel at 127.0.0.1 and a database of its own.
/// </summary>
public sealed class AppStartTests
{
    [Fact]
    public async Task Admin_logs_in_and_reads_version_and_licence_without_a_key()
    {
        var db = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("TELREREX_TEST_DB")
            ?? "Host=127.0.0.1;Port=55432;Username=postgres;Database=telrerex_tests");
        var settings = new JsonObject
        {
            ["Kestrel"] = new JsonObject { ["EndPoints"] = new JsonObject { ["Http"] = new JsonObject { ["Url"] = "http://127.0.0.1:0" } } },
            ["DataBaseConnection"] = new JsonObject
            {
                ["Host"] = db.Host, ["Port"] = db.Port, ["User"] = db.Username, ["Password"] = db.Password ?? "",
                ["DataBaseName"] = "telrerex_app_tests",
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
            var address = host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.Single();
            using var client = new HttpClient { BaseAddress = new Uri(address) };

            var wrong = await client.PostAsJsonAsync("api/auth/login", new { login = "admin", password = "wrong" });
            Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);

            var login = await client.PostAsJsonAsync("api/auth/login", new { login = "admin", password = "secret" });
            login.EnsureSuccessStatusCode();
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await login.Content.ReadAsStringAsync());

            var version = JsonNode.Parse(await client.GetStringAsync("api/status/versionInfo"))!;
            Assert.False(string.IsNullOrEmpty((string?)version["productVersion"]));

            // No hardware key: demo mode, no licences, the key's error listed.
            var licence = JsonNode.Parse(await client.GetStringAsync("api/status/license"))!;
            Assert.True((bool)licence["isDemo"]!);
            Assert.Equal(0u, (uint)licence["maxChannelsCount"]!);
            Assert.False((bool)licence["userActionsLogging"]!);
            Assert.NotEmpty(licence["errors"]!.AsArray());
        }
        finally
        {
            await host.StopAsync();
        }
    }
}
