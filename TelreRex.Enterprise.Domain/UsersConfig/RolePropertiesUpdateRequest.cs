/*
 * Names a role by string and carries the property update to apply.
 */
namespace TelreRex.Enterprise.Domain.UsersConfig;

public record RolePropertiesUpdateRequest(
    string RoleName, 
    SubjectPropertiesUpdateRequest Properties);  
