using TelreRex.Enterprise.Domain.Shared;
using System.Collections.Generic;

namespace TelreRex.Enterprise.Domain.Servers.Connection;
/// <summary>
/// Конфигурация серверов, к которым пользователю разрешен доступ
/// </summary>
/// <param name="UserId">Имя пользователя подключения</param>
/// <param name="VideoServers">Идентификаторы серверов видеонаблюдения, к которым разрешен доступ</param>
/// <param name="AnalyticsServers">Идентификаторы серверов видеоаналитики, к которым разрешен доступ</param>
/// <param name="NvrServers">Идентификаторы серверов видеозаписи, к которым разрешен доступ</param>
public record class ApprovedUserInfo(
    UserId UserId,
    IReadOnlyList<VideoServerId> VideoServers,
    IReadOnlyList<AnalyticsServerId> AnalyticsServers,
    IReadOnlyList<NvrServerId> NvrServers
    );
