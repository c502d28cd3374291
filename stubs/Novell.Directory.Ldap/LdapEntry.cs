// Stand-in for Novell.Directory.Ldap.NETStandard (not served here): one entry as a search or read
// returned it, with the attributes asked for.
namespace Novell.Directory.Ldap;

public class LdapEntry
{
    private readonly Dictionary<string, LdapAttribute> _attributes;

    internal LdapEntry(string dn, IEnumerable<LdapAttribute> attributes)
    {
        Dn = dn;
        _attributes = attributes.ToDictionary(a => a.Name, StringComparer.OrdinalIgnoreCase);
    }

    public string Dn { get; }

    /// <summary>
    /// Throws KeyNotFoundException when the entry has no such attribute.
    /// </summary>
    public LdapAttribute GetAttribute(string attrName) => _attributes[attrName];
}
