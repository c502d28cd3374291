using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Npgsql;
using TelreRex.Enterprise.App;

namespace TelreRex.Enterprise.Tests.App;

/// <summary>
/// The program's host, as AuthService builds it, on Kestrel at 127.0.0.1 and a database of its own.
/// </summary>
internal static class AppHost
{
    /// <summary>
    /// Starts the host, runs the test with it and a client of its address, then stops it. The given
    /// settings sections are added to (or replace) the ones here.
    /// </summary>
    public static async Task RunAsync(string dataBaseName, Func<IHost, HttpClient, Task> test, JsonObject? sections = null)
    {
        var db = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("TELREREX_TEST_DB")
            ?? "Host=127.0.0.1;Port=55432;Username=postgres;Database=telrerex_tests");
        var settings = new JsonObject
        {
            ["Kestrel"] = new JsonObject { ["EndPoints"] = new JsonObject { ["Http"] = new JsonObject { ["Url"] = "http://127.0.0.1:0" } } },
            ["DataBaseConnection"] = new JsonObject
            {
                ["Host"] = db.Host, ["Port"] = db.Port, ["User"] = db.Username, ["Password"] = db.Password ?? "",
                ["DataBaseName"] = dataBaseName,
            },
            ["StorageScheme"] = new JsonObject { ["Users"] = "DB", ["Servers"] = "DB" },
            ["Admin"] = new JsonObject { ["Name"] = "admin", ["Password"] = "secret" },
            ["DominationListener"] = new JsonObject { ["Address"] = "127.0.0.1", ["Port"] = 0 },
            ["ProfilesStorage"] = new JsonObject { ["Folder"] = Path.GetTempPath() },
        };
        foreach (var (name, section) in sections ?? [])
            settings[name] = section?.DeepClone();
        using var host = AuthService.CreateWebHostBuilderForTests(settings.ToJsonString()).Build();
        await host.StartAsync();
        try
        {
            var address = host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.Single();
            using var client = new HttpClient { BaseAddress = new Uri(address) };
            await test(host, client);
        }
        finally
        {
            await host.StopAsync();
        }
    }

    /// <summary>
    /// Logs the admin in; the client sends its token from then on.
    /// </summary>
    public static async Task LogInAdminAsync(HttpClient client)
    {
        var login = await client.PostAsJsonAsync("api/auth/login", new { login = "admin", password = "secret" });
        login.EnsureSuccessStatusCode();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await login.Content.ReadAsStringAsync());
    }
}
