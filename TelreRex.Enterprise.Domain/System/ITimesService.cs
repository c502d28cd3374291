using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.System;

/// <summary>
/// Интерфейс определяет сервис для получения серверного и локального времени.
/// </summary>
/// <typeparam name="T">Тип серверного идентификатора.</typeparam>
public interface ITimesService<in T> : ILocalTimeService
    where T : IServerId
{
    /// <summary>
    /// Получение серверного времени.
    /// </summary>
    /// <param name="serverId">Идентификатор сервера.</param>
    /// <param name="serverTime">Серверное время.</param>
    /// <returns>True, если операция выполнена успешно; в противном случае, false.</returns>
    bool TryGetServerTime(T serverId, out DateTime serverTime);
}
