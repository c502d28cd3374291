using Npgsql;
using SetupServerBootsrapGui.Helpers;
using Xunit;

namespace TelreRex.Enterprise.Tests.SetupWizard;

public class PgsqlHelperTests
{
    [Fact]
    public async Task CheckConnection_ReadsRoleRights_AndReportsFailedLogin()
    {
        var db = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("TELREREX_TEST_DB")
            ?? "Host=127.0.0.1;Port=55432;Username=postgres;Database=telrerex_tests");
        var host = $"{db.Host}:{db.Port}";

        var admin = await PgsqlHelper.CheckConnection(host, db.Username, db.Password);
        Assert.True(admin.Result, admin.ErrorMessage);
        Assert.True(admin.IsSuperUser && admin.IsCreateDb && admin.IsCanLogin);

        var unknown = await PgsqlHelper.CheckConnection(host, "wizard_no_such_role", "secret");
        Assert.False(unknown.Result);
        Assert.Equal("Не удалось авторизоваться с данными именем пользоваля и паролем", unknown.ErrorMessage);
    }
}
