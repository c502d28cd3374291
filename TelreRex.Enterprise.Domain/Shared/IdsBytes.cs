namespace TelreRex.Enterprise.Domain.Shared;

/// <summary>
/// The id's Guid as 16 bytes (Guid.ToByteArray order), the form a directory's objectGUID takes.
/// </summary>
public static class IdsBytes
{
    public static byte[] ToByteArray(this UserId id) => id.InternalId.ToByteArray();

    public static byte[] ToByteArray(this RoleId id) => id.InternalId.ToByteArray();

    public static byte[] ToByteArray(this UserGroupId id) => id.InternalId.ToByteArray();
}
