namespace TelreRex.Enterprise.Domain.Reporters;

/// <summary>
/// Класс собирает типовые методы для отправки репортов в ходе работы с репозиторием
/// </summary>
public interface IRepositoryReporter : ICommonReporter
{
    /// <summary>
    /// A lost connection is reported apart from access and integrity problems, so callers can tell
    /// the three apart.
    /// </summary>
    void ConnectionClosed(Exception ex);

    void InsufficientAccessRights(Exception ex);

    /// <summary>
    /// Integrity violations carry a message, not an exception.
    /// </summary>
    void DatabaseIntegrityViolated(string message);
}
