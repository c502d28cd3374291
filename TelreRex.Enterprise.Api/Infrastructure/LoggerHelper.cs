/*
 * Opens a logging scope tagged with the current web request's method, path, user, remote endpoint
 * and trace id. It returns a disposable in every case, so callers can always dispose the result.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

using TelreRex.Enterprise.Commons;

namespace TelreRex.Enterprise.Api.Infrastructure;

static class LoggerHelper
{
    public static IDisposable BeginWebRequestScope(this ILogger logger, HttpContext? httpContext)
    {
        if (httpContext is not null)
        {
            // BeginScope may return null, and then a no-op token is returned. A null context gets
            // the shared no-op Stub instead.
            return logger.BeginScope(new Dictionary<string, object>
                                     {
                                         ["RequestMethod"] = httpContext.Request.Method,
                                         ["RequestPath"] = httpContext.Request.Path,
                                         ["User"] = httpContext.User.Identity?.Name ?? string.Empty,
                                         ["UserAddress"] = $"{httpContext.Connection.RemoteIpAddress}:{httpContext.Connection.RemotePort}",
                                         ["TraceIdentifier"] = httpContext.TraceIdentifier
                                     })
                   ?? new DisposableToken<int>(0, _ => { });
        }

        return Stub;
    }

    private static readonly IDisposable Stub = new DisposableToken<int>(0, _ => { });
}
