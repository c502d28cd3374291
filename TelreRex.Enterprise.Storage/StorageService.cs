/*
 * Adapts the shared storage base to PostgreSQL: the base class calls GetContext for a new
 * DBContext on the stored connection string, and asks the Check methods to classify database
 * errors by SQLSTATE code or constraint name.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Npgsql;
using TelreRex.Enterprise.Domain.Infrastructure;

namespace TelreRex.Enterprise.Storage;

/// <summary>
/// The storage on PostgreSQL: every operation opens its own context on the configured database.
/// </summary>
public class StorageService : BaseImplementationStorage
{
    private readonly string _connectionString;

    public StorageService(DataBaseConfiguration configuration, IGuardantService guardantService,
        ILoggerFactory loggerFactory)
        : base(guardantService, loggerFactory)
    {
        _connectionString = configuration.ConnectionString;
    }

    protected override DBContext GetContext() =>
        new(options => options.UseNpgsql(_connectionString, npgsql => npgsql.UseNodaTime()), LoggerFactory);

    /// <summary>
    /// Only the exception itself is tested, not its inner exceptions, so a wrapping exception
    /// yields false.
    /// </summary>
    protected override bool CheckUniqueViolation(Exception exception) =>
        exception is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation };

    protected override bool CheckForeignKeyViolation(Exception exception) =>
        exception is PostgresException { SqlState: PostgresErrorCodes.ForeignKeyViolation };

    /// <summary>
    /// Matches by constraint name alone, whatever the SQLSTATE; a different or null name gives
    /// false.
    /// </summary>
    protected override bool CheckConstraintViolation(Exception exception, string constraintName) =>
        exception is PostgresException postgresException && postgresException.ConstraintName == constraintName;
}
