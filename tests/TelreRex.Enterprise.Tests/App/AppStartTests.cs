using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Services.ChannelsReserving;
using TelreRex.Enterprise.Services.EventsHandling;
using TelreRex.Enterprise.Services.Servers;
using Xunit;

namespace TelreRex.Enterprise.Tests.App;

/// <summary>
/// The program's host, as AuthService builds it, on Kestrel at 127.0.0.1 and a database of its own.
/// </summary>
public sealed class AppStartTests
{
    [Fact]
    public Task Admin_logs_in_and_reads_version_and_licence_without_a_key() =>
        AppHost.RunAsync("telrerex_app_tests", async (_, client) =>
        {
            var wrong = await client.PostAsJsonAsync("api/auth/login", new { login = "admin", password = "wrong" });
            Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);

            await AppHost.LogInAdminAsync(client);

            var version = JsonNode.Parse(await client.GetStringAsync("api/status/versionInfo"))!;
            Assert.False(string.IsNullOrEmpty((string?)version["productVersion"]));

            // No hardware key: demo mode, no licences, the key's error listed.
            var licence = JsonNode.Parse(await client.GetStringAsync("api/status/license"))!;
            Assert.True((bool)licence["isDemo"]!);
            Assert.Equal(0u, (uint)licence["maxChannelsCount"]!);
            Assert.False((bool)licence["userActionsLogging"]!);
            Assert.NotEmpty(licence["errors"]!.AsArray());
        });

    [Fact]
    public Task With_an_external_authentication_service_the_admin_logs_in_once_it_accepts_the_password() =>
        // The directory is a second host of the program: its login takes the credentials as JSON.
        AppHost.RunAsync("telrerex_app_tests", (_, directory) =>
            AppHost.RunAsync("telrerex_app_tests", (_, client) => AppHost.LogInAdminAsync(client),
                new JsonObject { ["ExternalAuthenticationService"] = new Uri(directory.BaseAddress!, "api/auth/login").ToString() }));

    [Fact]
    public Task With_events_handling_on_the_program_hands_over_the_events_handling_service() =>
        AppHost.RunAsync("telrerex_app_tests", (host, _) =>
        {
            Assert.IsType<EventsHandlingService>(host.Services.GetRequiredService<IEventsHandlingService>());
            return Task.CompletedTask;
        }, new JsonObject { ["FeatureManagement"] = new JsonObject { ["EventsHandling"] = true } });

    [Fact]
    public Task With_channels_reserving_on_the_video_servers_watcher_stops_after_the_reserving_connector() =>
        AppHost.RunAsync("telrerex_app_tests", (host, _) =>
        {
            // Hosted services stop in reverse order: servers dropped at shutdown must take no backup channels.
            var hosted = host.Services.GetServices<IHostedService>().ToList();
            Assert.InRange(hosted.FindIndex(s => s is ConnectedVideoServersWatcher), 0,
                hosted.FindIndex(s => s is ChannelsReservingConnector) - 1);
            return Task.CompletedTask;
        }, new JsonObject { ["FeatureManagement"] = new JsonObject { ["ChannelsReserving"] = true } });
}
