using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UsersConfig;

/// <summary>
/// Интерфейс определяет методы обработки ошибок, которые могут возникнуть в процессе работы с серверами.
/// </summary>
public interface IServersOperationReporter<in TId> : IRepositoryReporter
    where TId : IServerId
{
    /// <summary>
    /// Регистрирует проблему отсутствия сервера.
    /// </summary>
    /// <param name="serverId">Идентификатор сервера.</param>
    void ServerNotFound(TId serverId);
}
