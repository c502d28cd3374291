using System;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.Servers.Connection;

/// <summary>
/// Информация для запроса одобрения подключения сервера к домену Enterprise 
/// </summary>
/// <param name="Id">Идентификатор сервера</param>
/// <param name="Timestamp">Момент запроса</param>
/// <param name="Title">Название сервера</param>
/// <param name="RemoteHost">Адрес сервера, с которого отправлен запрос</param>
/// <param name="PublicKey">Открытый ключ сервера</param>
public record class ServerApproveRequest(
    VideoServerId Id,
    DateTime Timestamp,
    string Title,
    ServerAddress RemoteHost,
    byte[] PublicKey
    );
