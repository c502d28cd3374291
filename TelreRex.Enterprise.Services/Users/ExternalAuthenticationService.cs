/*
 * Checks a user name and password against an external HTTP endpoint by posting them as JSON to the
 * configured URI. It turns the outcome into true or false and reports the cause of any failure to
 * the supplied login reporter.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.System;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Services.Users;

public class ExternalAuthenticationService(Uri uri) : IExternalAuthenticationService
{
    public async Task<bool> TryAuthenticateAsync(UserName name, string password, IUserLoginReporter reporter,
        CancellationToken cancellationToken)
    {
        using var client = new HttpClient();
        var jsonContent = JsonSerializer.Serialize(new Credentials(name.Name, password));
        try
        {
            var response = await client.PostAsync(uri,
                new StringContent(jsonContent, Encoding.UTF8, "application/json"), cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // A 401 response is reported as a wrong password; any other non-success status is
                // wrapped in an exception that carries the status code.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                    reporter.InvalidPassword();
                else
                    reporter.UnknownError(
                        new Exception("External authentication service error: " +
                                      response.StatusCode));

                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            // Network errors, cancellation and every other exception are reported as unknown
            // errors instead of being thrown, so the caller only sees false.
            reporter.UnknownError(ex);
            return false;
        }
    }

    private record Credentials(string Login, string Password);
}
