/*
 * Checks the localized reporters: what web API reporters put into an IErrorsCollector, and when a
 * search reporter counts as failed. Collector records every message with its status code and a
 * flag for cancellation. Each reporter is disposed after its calls through a using block.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Localization;
using Xunit;

namespace TelreRex.Enterprise.Tests.Localization;

public class ReportersTests
{
    /// <summary>
    /// Keeps errors in the order added, so the codes can be compared as a sequence.
    /// </summary>
    private sealed class Collector : IErrorsCollector
    {
        public List<(string Error, int Code)> Errors { get; } = [];

        public bool IsOperationCanceled { get; private set; }

        public void OperationCanceled() => IsOperationCanceled = true;

        public void Add(string error, int code = 0) => Errors.Add((error, code));
    }

    [Fact]
    public void WebApiReporter_PutsMessageAndStatusCodeIntoCollector()
    {
        var accessor = new HttpContextAccessor { HttpContext = new DefaultHttpContext() };
        // The factory is generic over this test class, and the accessor supplies a default HTTP
        // context.
        IWebApiReportersFactory factory = new WebApiReportersFactory<ReportersTests>(NullLoggerFactory.Instance, accessor);
        var errors = new Collector();

        // A duplicate group name becomes a 409 whose message includes the name.
        using (var reporter = factory.CreateCreateOrUpdateUserGroupReporter(null, errors))
            reporter.UserGroupWithTheSameNameAlreadyExist("Операторы");
        // The login reporter answers a missing server with its own template naming the server.
        using (var reporter = factory.CreateServerLoginReporter(new NvrServerId(Guid.NewGuid()), "NVR-7", errors))
            reporter.ServerNotFound();
        using (var reporter = factory.CreateUserLoginReporter("ivanov", errors))
        {
            // A closed connection becomes a 503 carrying the exception's message, and a wrong
            // password becomes a 401.
            reporter.ConnectionClosed(new IOException("reset"));
            reporter.InvalidPassword();
            // Cancellation sets the collector's flag and adds no error, which is why four calls
            // with errors give four codes.
            reporter.OperationCanceled();
        }

        Assert.Equal([409, 404, 503, 401], errors.Errors.Select(e => e.Code));
        Assert.Contains("Операторы", errors.Errors[0].Error);
        Assert.Contains("NVR-7", errors.Errors[1].Error);
        Assert.Contains("reset", errors.Errors[2].Error);
        // Every message has text, so none of the templates produced an empty string.
        Assert.All(errors.Errors, e => Assert.False(string.IsNullOrWhiteSpace(e.Error)));
        Assert.True(errors.IsOperationCanceled);
    }

    [Fact]
    public void SearchAllUsersForRoleReporter_FailsOnErrorOrCancel()
    {
        // Create is reached through the interface, so the concrete factory is cast to it first.
        IReportersFactory factory = ((IReportersFactoryFactory)new ReportersFactoryFactory(NullLoggerFactory.Instance))
            .Create<ReportersTests>();
        var roleId = new RoleId(Guid.NewGuid());

        // A reporter that received no calls counts as successful.
        using var clean = factory.CreateSearchAllUsersForRoleReporter(roleId);
        using var failed = factory.CreateSearchAllUsersForRoleReporter(roleId);
        using var canceled = factory.CreateSearchAllUsersForRoleReporter(roleId);
        // Either a reported error or a cancellation is enough to fail a reporter.
        failed.RoleNotFound(roleId);
        canceled.OperationCanceled();

        Assert.True(clean.IsSuccess);
        Assert.False(failed.IsSuccess);
        Assert.False(canceled.IsSuccess);
    }
}
