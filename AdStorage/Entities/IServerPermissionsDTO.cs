namespace AdStorage.Entities;

/// <summary>
/// One server's permissions as a role stores them in a directory attribute, one JSON value per
/// server.
/// </summary>
public interface IServerPermissionsDTO
{
}
