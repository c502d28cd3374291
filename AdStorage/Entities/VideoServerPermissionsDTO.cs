/*
 * Maps between the IServerPermissions model and a compact JSON form that uses short property
 * names. The static Convert packs boolean server, log and channel rights into bit flags. The
 * instance Convert() unpacks those flags into a new ServerPermissions. Channels keep their list
 * order both ways. The access level and traffic limit are carried as plain numbers.
 */
using System.Text.Json.Serialization;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;

namespace AdStorage.Entities;

/// <summary>
/// Описывает права на доступ к серверу простой видеосвязи
/// </summary>
public sealed class VideoServerPermissionsDTO : IServerPermissionsDTO
{
    /// <summary>
    /// Уникальный id
    /// </summary>
    [JsonPropertyName("Id")]
    public VideoServerId Id { get; }
    
    /// <summary>
    /// Возможные действия с сервером
    /// </summary>
    [JsonPropertyName("S")]
    public ServerPermissionsFlags Server { get; set; }
    
    /// <summary>
    /// Уровень доступа к событиям архива
    /// </summary>
    [JsonPropertyName("E")]
    public int AccessLevelForEvents { get; set;}
    
    /// <summary>
    /// Ограничение по трафика
    /// </summary>
    [JsonPropertyName("Tx")]
    public uint TxLimit { get; set;}
    
    /// <summary>
    /// Набор разрешений для видеоканалов сервера
    /// </summary>
    [JsonPropertyName("Ch")]
    public List<ChannelPermissionsFlags> ChannelPermissions { get; set;}
    
    /// <summary>
    /// Создает экземпляр класса <see cref="VideoServerPermissionsDTO"/>
    /// </summary>
    public VideoServerPermissionsDTO(VideoServerId id)
    {
        // The id can be set only here, because the property has no setter.
        Id = id;
        // It starts as an empty list, so Convert() on a fresh instance yields no channels instead
        // of failing.
        ChannelPermissions = [];
    }

    /// <summary>
    /// Конвертация из <see cref="IServerPermissions"/>
    /// </summary>
    /// <param name="serverId">Id сервера</param>
    public static VideoServerPermissionsDTO Convert(IServerPermissions permissions, VideoServerId serverId)
    {
        // Select(Convert) binds to the private overload that takes IChannelPermissions, giving one
        // flag value per channel in source order.
        var dto = new VideoServerPermissionsDTO(serverId)
        {
            AccessLevelForEvents = permissions.AccessLevelForEvents.ToServerValue(),
            TxLimit = permissions.TxLimit,
            ChannelPermissions = permissions.Channels.Select(Convert).ToList(),
        };

        // Server starts with no bits set, and each true right ORs in its own bit. Log connect plus
        // server connect gives CanConnectLog | CanConnectServer. Only the log's connect and
        // archive rights have bits.
        if (permissions.Log.CanConnect)
            dto.Server |= ServerPermissionsFlags.CanConnectLog;

        if (permissions.Log.CanPlayArchive)
            dto.Server |= ServerPermissionsFlags.CanPlayArchiveLog;
        
        if (permissions.Server.CanConnect)
            dto.Server |= ServerPermissionsFlags.CanConnectServer;
        
        if (permissions.Server.CanControl)
            dto.Server |= ServerPermissionsFlags.CanControlServer;

        if (permissions.Server.CanPlayArchive)
            dto.Server |= ServerPermissionsFlags.CanPlayArchiveServer;

        if (permissions.Server.CanSetup)
            dto.Server |= ServerPermissionsFlags.CanSetupServer;

        return dto;
    }

    /// <summary>
    /// Builds one channel's flags from None. Audio contributes only its connect and archive rights.
    /// </summary>
    private static ChannelPermissionsFlags Convert(IChannelPermissions channelPermissions)
    {
        var permissions = ChannelPermissionsFlags.None;
        
        if(channelPermissions.AudioPermissions.CanConnect)
            permissions |= ChannelPermissionsFlags.CanConnectAudio;
        
        if(channelPermissions.AudioPermissions.CanPlayArchive)
            permissions |= ChannelPermissionsFlags.CanPlayArchiveAudio; 
        
        if(channelPermissions.CanConnect)
            permissions |= ChannelPermissionsFlags.CanConnectChannel;
        
        if(channelPermissions.CanControl)
            permissions |= ChannelPermissionsFlags.CanControlChannel;
        
        if(channelPermissions.CanPlayArchive)
            permissions |= ChannelPermissionsFlags.CanPlayArchiveChannel;
        
        if(channelPermissions.CanSetup)
            permissions |= ChannelPermissionsFlags.CanSetupChannel;

        return permissions;
    }
    
    /// <summary>
    /// Конвертация в полные права
    /// </summary>
    public ServerPermissions Convert()
    {
        // This is the inverse of the static Convert: each server bit becomes the matching boolean.
        var perms = new Permissions
        {
            CanConnect = Server.HasFlag(ServerPermissionsFlags.CanConnectServer),
            CanSetup = Server.HasFlag(ServerPermissionsFlags.CanSetupServer),
            CanPlayArchive = Server.HasFlag(ServerPermissionsFlags.CanPlayArchiveServer),
            CanControl = Server.HasFlag(ServerPermissionsFlags.CanControlServer),
        };

        // The log gets only connect and archive, so its other rights keep their defaults.
        var logPerms = new Permissions
        {
            CanConnect = Server.HasFlag(ServerPermissionsFlags.CanConnectLog),
            CanPlayArchive = Server.HasFlag(ServerPermissionsFlags.CanPlayArchiveLog),
        };

        // The channel arguments are positional in the order connect, setup, archive, control, then
        // audio. They must match the ChannelPermissions constructor, or rights will be swapped.
        var channelPerms = ChannelPermissions.Select(r => new ChannelPermissions(
            r.HasFlag(ChannelPermissionsFlags.CanConnectChannel),
            r.HasFlag(ChannelPermissionsFlags.CanSetupChannel),
            r.HasFlag(ChannelPermissionsFlags.CanPlayArchiveChannel),
            r.HasFlag(ChannelPermissionsFlags.CanControlChannel),
            new Permissions()
            {
                CanConnect = r.HasFlag(ChannelPermissionsFlags.CanConnectAudio),
                CanPlayArchive = r.HasFlag(ChannelPermissionsFlags.CanPlayArchiveAudio),
            })).ToList();
        
        // The stored integer goes straight into AccessLevel, the reverse of ToServerValue.
        return new ServerPermissions(perms, logPerms, channelPerms, new AccessLevel(AccessLevelForEvents), TxLimit);
    }
}
