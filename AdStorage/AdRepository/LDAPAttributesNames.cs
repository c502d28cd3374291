/*
 * Holds the LDAP attribute names, object category and class values, and filter fragments as
 * strings. Each property is init-only with a default, so an object initializer can override single
 * names while the rest keep their defaults.
 */
namespace AdStorage.AdRepository;

public class LDAPAttributesNames
{
  public string VideoServersPermissions { get; init; } =
    "domPermission";

  public string AnalyticsServersPermissions { get; init; } =
    "domAnalyticsPermission";

  public string NvrServersPermissions { get; init; } =
    "domNvrPermission";

  public string ObjectCategory { get; init; } =
    "objectCategory";

  public string ObjectClass { get; init; } =
    "objectclass";

  public string UserAccountControl { get; init; } =
    "userAccountControl";

  /// <summary>
  /// This value and the mask below are filter fragments, not attribute names, so an override must
  /// keep the same text form.
  /// </summary>
  public string UserAccountControl_IsActive { get; init; } =
    ":1.2.840.113556.1.4.803:";

  public string UserAccountControl_IsActiveMask { get; init; } =
    "2";

  public string GroupName { get; init; } =
    "name";

  public string AccountName { get; init; } =
    "sAMAccountName";

  public string ObjectGuid { get; init; } =
    "objectGUID";

  public string MemberOf { get; init; } =
    "memberOf";

  public string Member { get; init; } =
    "member";

  public string DomProfile { get; init; } =
    "domProfile";

  public string DomAuthServer { get; init; } =
    "domAuthServer";

  public string DomUseAuthServer { get; init; } =
    "domUseAuth";

  public string DomSubjectProperties { get; init; } =
    "domSubjectProperties";

  public string DistinguishedName { get; init; } =
    "distinguishedName";

  /// <summary>
  /// From here on the values are object category and class values to match, not attribute names.
  /// </summary>
  public string ObjectCategoryPerson { get; init; } =
    "person";

  public string ObjectClassOrganizationalUnit { get; init; } =
    "organizationalUnit";

  public string ObjectClassContainer { get; init; } =
    "container";

  public string ObjectClassGroup { get; init; } =
    "group";

  public string ObjectClassUser { get; init; } =
    "user";

  /// <summary>
  /// Returns an instance with every default unchanged; other names have to be set through the init
  /// properties.
  /// </summary>
  public static LDAPAttributesNames CreateForAD() => new LDAPAttributesNames();
}
