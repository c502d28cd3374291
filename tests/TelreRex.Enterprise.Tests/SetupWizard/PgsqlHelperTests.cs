/*
 * Runs PgsqlHelper.CheckConnection against a live PostgreSQL named by TELREREX_TEST_DB, or a local
 * fallback on port 55432. It checks a superuser's rights and the exact message returned for a
 * login that fails.
 */
using Npgsql;
using SetupServerBootsrapGui.Helpers;
using Xunit;

namespace TelreRex.Enterprise.Tests.SetupWizard;

public class PgsqlHelperTests
{
    [Fact]
    public async Task CheckConnection_ReadsRoleRightsOnTheGivenPort_AndReportsFailedLogin()
    {
        // The throwaway PostgreSQL listens on a port other than the default 5432.
        var db = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("TELREREX_TEST_DB")
            ?? "Host=127.0.0.1;Port=55432;Username=postgres;Database=telrerex_tests");
        // On a non-default port, a successful check shows that the port string really reaches the
        // connection.
        Assert.NotEqual(5432, db.Port);
        var port = db.Port.ToString();

        var admin = await PgsqlHelper.CheckConnection(db.Host, port, db.Username, db.Password);
        Assert.True(admin.Result, admin.ErrorMessage);
        Assert.True(admin.IsSuperUser && admin.IsCreateDb && admin.IsCanLogin);

        var unknown = await PgsqlHelper.CheckConnection(db.Host, port, "wizard_no_such_role", "secret");
        Assert.False(unknown.Result);
        Assert.Equal("Не удалось авторизоваться с данными именем пользоваля и паролем", unknown.ErrorMessage);
    }
}
