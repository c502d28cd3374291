using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Extensions.Logging.Abstractions;

namespace TelreRex.Enterprise.Storage;

/// <summary>
/// Lets the EF Core tools build the model to write migrations; the connection string is not used
/// for that.
/// </summary>
public class DesignTimeDBContextFactory : IDesignTimeDbContextFactory<DBContext>
{
    public DBContext CreateDbContext(string[] args) =>
        new(options => options.UseNpgsql("Host=127.0.0.1", npgsql => npgsql.UseNodaTime()),
            NullLoggerFactory.Instance);
}
