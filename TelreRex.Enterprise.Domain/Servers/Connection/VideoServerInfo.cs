namespace TelreRex.Enterprise.Domain.Servers.Connection;

/// <summary>
/// Информация о сервере видеонаблюдения
/// </summary>
/// <param name="ChannelsCount">Количество камер на сервере</param>
public record class VideoServerInfo (int ChannelsCount);
