using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UsersConfig;

/// <summary>
/// Settings shared by users and roles: the client profile, whether the login is checked by the
/// outside authentication server, and the local restrictions.
/// </summary>
public record SubjectProperties(string ProfileName, bool UseAuthServer, SubjectLocalSecurity LocalSecurity);

/// <summary>
/// Changes of SubjectProperties; a null member is left as it is.
/// </summary>
public record SubjectPropertiesUpdateRequest(string? ProfileName, bool? UseAuthServer, SubjectLocalSecurity? LocalSecurity = null);

/// <summary>
/// Changes of a user; a null or unset member is left as it is.
/// </summary>
public record UserPropertiesUpdateRequest
{
    /// <summary>
    /// A null password or subject leaves them unset; the subject's profile name is also the
    /// display name.
    /// </summary>
    public UserPropertiesUpdateRequest(UserName? userName, string? password, SubjectPropertiesUpdateRequest? subject)
    {
        Login = userName;
        Password = password is null ? Optional<string>.CreateUndefined() : Optional<string>.Create(password);
        DisplayName = subject?.ProfileName is { } displayName
            ? Optional<string>.Create(displayName)
            : Optional<string>.CreateUndefined();
        Properties = subject;
    }

    public UserName? Login { get; init; }

    public Optional<string> Password { get; init; }

    public Optional<string> DisplayName { get; init; }

    public SubjectPropertiesUpdateRequest? Properties { get; init; }
}

public static class SubjectPropertiesHelper
{
    /// <summary>
    /// Restrictions of two subjects together: a restriction set for either is set.
    /// </summary>
    public static SubjectLocalSecurity Compose(SubjectLocalSecurity first, SubjectLocalSecurity second) => new(
        first.PutWatermark || second.PutWatermark,
        first.ForbidSnapshots || second.ForbidSnapshots,
        first.ForbidArchiveExport || second.ForbidArchiveExport,
        first.ForbidReports || second.ForbidReports,
        first.ForbidSettings || second.ForbidSettings);

    /// <summary>
    /// The local restrictions after an update request: the requested ones when given, else the
    /// current ones.
    /// </summary>
    public static SubjectLocalSecurity With(SubjectLocalSecurity current, SubjectLocalSecurity? requested) =>
        requested ?? current;

    /// <summary>
    /// The properties after an update request; null members keep the current value. The flags are
    /// only ever set: propertiesChanged for another profile or authentication-server use,
    /// localSecurityChanged for other restrictions.
    /// </summary>
    public static SubjectProperties With(this SubjectProperties current, SubjectPropertiesUpdateRequest request,
        ref bool propertiesChanged, ref bool localSecurityChanged)
    {
        var result = current with
        {
            ProfileName = request.ProfileName ?? current.ProfileName,
            UseAuthServer = request.UseAuthServer ?? current.UseAuthServer,
            LocalSecurity = With(current.LocalSecurity, request.LocalSecurity)
        };
        propertiesChanged |= result.ProfileName != current.ProfileName || result.UseAuthServer != current.UseAuthServer;
        localSecurityChanged |= result.LocalSecurity != current.LocalSecurity;
        return result;
    }
}

/// <summary>
/// A user group's id and name.
/// </summary>
public record UserGroupDescription(UserGroupId Id, string Name);

/// <summary>
/// New name and parent of a user group: unset keeps them, a parent set to null is the root.
/// </summary>
public record UserGroupProperties(Optional<string> Name, Optional<UserGroupId?> ParentGroupId)
{
    /// <summary>
    /// Both set.
    /// </summary>
    public UserGroupProperties(string name, UserGroupId? parentGroupId)
        : this(Optional<string>.Create(name), Optional<UserGroupId?>.Create(parentGroupId))
    {
    }
}

/// <summary>
/// One level of the users tree: the group (null for the root), its users and its child groups.
/// </summary>
public record UserTreeNode(UserGroupDescription? Group, IReadOnlyList<UserDescription> Users, IReadOnlyList<UserGroupDescription> Groups)
{
    public static UserTreeNode Empty { get; } = new(null, [], []);
}

/// <summary>
/// An object of the users directory.
/// </summary>
public abstract record Entity(string DistinguishedName);

public record User(UserIdentity UserIdentity, string ProfileName, string DistinguishedName) : Entity(DistinguishedName);

public record Group(UserGroupId Id, string Name, string ProfileName, string DistinguishedName) : Entity(DistinguishedName);

/// <summary>
/// A node of a tree with its children; a leaf has null children.
/// </summary>
public class TreeItem<T>(T item, IEnumerable<TreeItem<T>>? children)
{
    public T Item { get; } = item;

    public List<TreeItem<T>>? Children { get; } = children?.ToList();
}

/// <summary>
/// Which changes the users repository allows.
/// </summary>
public record UserRepositoryCapabilities(bool CanWrite)
{
    public static UserRepositoryCapabilities Read { get; } = new(false);
}

/// <summary>
/// Which changes the roles repository allows.
/// </summary>
public record RolesRepositoryCapabilities(bool CanWrite)
{
    public static RolesRepositoryCapabilities Read { get; } = new(false);
}

/// <summary>
/// Reports a role failure of one role through a reporter of many roles.
/// </summary>
public sealed class RoleOperationReporterWrapper(RoleId roleId, IRolesOperationReporter reporter) : IRoleOperationReporter
{
    public void RoleNotFound() => reporter.RoleNotFound(roleId);

    public void ConnectionClosed(Exception ex) => reporter.ConnectionClosed(ex);

    public void InsufficientAccessRights(Exception ex) => reporter.InsufficientAccessRights(ex);

    public void DatabaseIntegrityViolated(string message) => reporter.DatabaseIntegrityViolated(message);

    public void OperationCanceled() => reporter.OperationCanceled();

    public void UnknownError(Exception ex) => reporter.UnknownError(ex);

    public void NotImplemented(string operationDescription = "") => reporter.NotImplemented(operationDescription);

    public void UnsupportedType(Type type) => reporter.UnsupportedType(type);

    public void UnsupportedEnumValue(object value) => reporter.UnsupportedEnumValue(value);

    /// <summary>
    /// The wrapped reporter belongs to the caller, which disposes it.
    /// </summary>
    public void Dispose()
    {
    }
}
