using System.Text;
using Npgsql;

namespace TelreRex.Enterprise.Storage;

/// <summary>
/// The "DataBaseConnection" settings section: where the PostgreSQL database is and whether EF Core
/// logs through the host's loggers.
/// </summary>
public class DataBaseConfiguration
{
    public string Host { get; set; } = string.Empty;

    public int Port { get; set; } = 5432;

    public string User { get; set; } = string.Empty;

    public string? Password { get; set; }

    public string DataBaseName { get; set; } = string.Empty;

    public bool Logging { get; set; }

    /// <summary>
    /// Appends one line per problem to errors and returns false when there is any.
    /// </summary>
    public bool Validate(StringBuilder errors)
    {
        int length = errors.Length;

        if (string.IsNullOrWhiteSpace(Host))
            errors.AppendLine($"{nameof(Host)} is empty");

        if (Port is <= 0 or > ushort.MaxValue)
            errors.AppendLine($"{nameof(Port)} '{Port}' is out of range");

        if (string.IsNullOrWhiteSpace(User))
            errors.AppendLine($"{nameof(User)} is empty");

        if (string.IsNullOrWhiteSpace(DataBaseName))
            errors.AppendLine($"{nameof(DataBaseName)} is empty");

        return errors.Length == length;
    }

    public string ConnectionString =>
        new NpgsqlConnectionStringBuilder
        {
            Host = Host,
            Port = Port,
            Username = User,
            Password = Password,
            Database = DataBaseName,
        }.ConnectionString;
}
