using TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Domain.UsersConfig;

/// <summary>
/// Интерфейс определяет методы обработки ошибок, которые могут возникнуть в процессе работы с серверами.
/// </summary>
public interface IServerOperationReporter : IRepositoryReporter
{
    /// <summary>
    /// Регистрирует проблему отсутствия сервера.
    /// </summary>
    void ServerNotFound();
}
