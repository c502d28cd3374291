using TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Domain.UsersConfig;

/// <summary>
/// Интерфейс определяет методы обработки ошибок, которые могут возникнуть в процессе поиска ролей пользователем.
/// </summary>
public interface ISearchAllUsersForRoleReporter : IRolesOperationReporter
{
    /// <summary>
    /// Определяет, что поиск ролей завершился успешно.
    /// </summary>
    bool IsSuccess { get; }
}
