using System.ComponentModel.DataAnnotations.Schema;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Storage.Entities;

public class UserDTO
{
    private UserDTO()
    {
    }

    public UserDTO(string login, string passwordHash, GroupDTO? group)
    {
        Login = login;
        PasswordHash = passwordHash;
        Group = group;
    }

    public Guid Id { get; set; }

    public string Login { get; set; } = string.Empty;

    public string PasswordHash { get; set; } = string.Empty;

    public EncryptMethod EncryptMethod { get; set; }

    public string DisplayName { get; set; } = string.Empty;

    public string? ProfileName { get; set; }

    public bool UseAuthServer { get; set; }

    public bool ForbidArchiveExport { get; set; }

    public bool PutWatermark { get; set; }

    public bool ForbidReports { get; set; }

    public bool ForbidSettings { get; set; }

    public bool ForbidSnapshots { get; set; }

    public Guid? GroupId { get; set; }

    public GroupDTO? Group { get; set; }

    public List<RoleDTO> Roles { get; set; } = [];
}

public class GroupDTO
{
    private GroupDTO()
    {
    }

    public GroupDTO(string name, GroupDTO? parentGroup)
    {
        Name = name;
        ParentGroup = parentGroup;
    }

    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public Guid? ParentGroupId { get; set; }

    public GroupDTO? ParentGroup { get; set; }

    [InverseProperty(nameof(ParentGroup))]
    public List<GroupDTO> Groups { get; set; } = [];

    public List<UserDTO> Users { get; set; } = [];
}

public class RoleDTO
{
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public uint Order { get; set; }

    public string? ProfileName { get; set; }

    public bool UseAuthServer { get; set; }

    public bool ForbidArchiveExport { get; set; }

    public bool PutWatermark { get; set; }

    public bool ForbidReports { get; set; }

    public bool ForbidSettings { get; set; }

    public bool ForbidSnapshots { get; set; }

    public List<UserDTO> Users { get; set; } = [];

    /// <summary>
    /// Child roles; ParentRoles is the other side of the same RoleGraph link.
    /// </summary>
    public List<RoleDTO> Roles { get; set; } = [];

    public List<RoleDTO> ParentRoles { get; set; } = [];

    public List<ServerPermissionDTO> ServerPermissions { get; set; } = [];

    public List<AnalyticsServerPermissionDTO> AnalyticsServerPermissions { get; set; } = [];

    public List<NvrServerPermissionDTO> NvrServersPermissions { get; set; } = [];
}

/// <summary>
/// A role's permissions on one video server, keyed by the server id's string form.
/// </summary>
public class ServerPermissionDTO
{
    private ServerPermissionDTO()
    {
    }

    public ServerPermissionDTO(string internalId)
    {
        InternalId = internalId;
    }

    public int Id { get; set; }

    public string InternalId { get; set; } = string.Empty;

    public RoleDTO Role { get; set; } = null!;

    public int AccessLevelForEvents { get; set; }

    public uint TxLimit { get; set; }

    public bool CanConnectLog { get; set; }

    public bool CanPlayArchiveLog { get; set; }

    public bool CanConnectServer { get; set; }

    public bool CanControlServer { get; set; }

    public bool CanPlayArchiveServer { get; set; }

    public bool CanSetupServer { get; set; }

    public List<ChannelPermissionDTO> ChannelPermissions { get; set; } = [];
}

public class ChannelPermissionDTO
{
    public int Id { get; set; }

    public int OrderNumber { get; set; }

    public ServerPermissionDTO ServerPermission { get; set; } = null!;

    public bool CanConnectAudio { get; set; }

    public bool CanPlayArchiveAudio { get; set; }

    public bool CanConnectChannel { get; set; }

    public bool CanControlChannel { get; set; }

    public bool CanPlayArchiveChannel { get; set; }

    public bool CanSetupChannel { get; set; }
}

public class AnalyticsServerPermissionDTO
{
    public int Id { get; set; }

    public string InternalId { get; set; } = string.Empty;

    public AnalyticsServerPermissions AnalyticsServerPermissions { get; set; } = new();

    public RoleDTO Role { get; set; } = null!;

    public static AnalyticsServerPermissionDTO Create(string internalId, AnalyticsServerPermissions permissions, RoleDTO role) =>
        new() { InternalId = internalId, AnalyticsServerPermissions = permissions, Role = role };
}

public class NvrServerPermissionDTO
{
    public int Id { get; set; }

    public string InternalId { get; set; } = string.Empty;

    public NvrServerRole RoleOnServer { get; set; }

    public bool CanCreateOrders { get; set; }

    public RoleDTO Role { get; set; } = null!;

    public static NvrServerPermissionDTO Create(string internalId, NvrServerPermissions permissions, RoleDTO role) =>
        new() { InternalId = internalId, RoleOnServer = permissions.Role, CanCreateOrders = permissions.CanCreateOrders, Role = role };
}
