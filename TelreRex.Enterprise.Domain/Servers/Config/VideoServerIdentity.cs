using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.Servers.Config;
/// <summary>
/// Информация о сервере видео-наблюдения
/// </summary>
/// <param name="ServerId">Идентификатор сервера</param>
/// <param name="LastKnownTitle">Последнее известное наименование сервера</param>
public record class VideoServerIdentity(VideoServerId ServerId, string LastKnownTitle)
    : ServerIdentity<VideoServerId>(ServerId, LastKnownTitle);
