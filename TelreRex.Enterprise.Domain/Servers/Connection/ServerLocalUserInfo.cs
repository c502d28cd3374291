using TelreRex.Enterprise.Domain.Shared;
using System.Collections.Generic;

namespace TelreRex.Enterprise.Domain.Servers.Connection;
/// <summary>
/// Конфигурация серверов, к которым пользователю сервера видеонаблюдения разрешен доступ
/// </summary>
/// <param name="Name">Имя пользователя подключения</param>
/// <param name="VideoServers">Идентификаторы серверов видеонаблюдения, к которым разрешен доступ</param>
public record class ServerLocalUserInfo(
    string Name,
    IReadOnlyList<VideoServerId> VideoServers
    );
