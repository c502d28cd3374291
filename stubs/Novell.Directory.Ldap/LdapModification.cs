// Stand-in for Novell.Directory.Ldap.NETStandard (not served here): one change of a Modify request.
namespace Novell.Directory.Ldap;

public class LdapModification
{
    public const int Delete = 1;

    public const int Replace = 2;

    public LdapModification(int op, LdapAttribute attr)
    {
        Op = op;
        Attribute = attr;
    }

    public int Op { get; }

    public LdapAttribute Attribute { get; }
}
