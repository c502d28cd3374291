namespace TelreRex.Enterprise.SDK.Models.UsersApi;

/// <summary>
/// Swagger publishing tag of the users API.
/// </summary>
public static class UsersTag
{
    public const string Category = "Users Configuration";

    public const string Name = "Users";

    public const string Description = "Users, their groups, permissions and local security";
}
