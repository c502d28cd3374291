// Stand-in for Novell.Directory.Ldap.NETStandard (not served here): a directory attribute,
// a name with one or more values kept as bytes; text values are UTF-8.
using System.Text;

namespace Novell.Directory.Ldap;

public class LdapAttribute
{
    internal List<byte[]> Values { get; }

    public string Name { get; }

    public LdapAttribute(string attrName)
    {
        Name = attrName;
        Values = new List<byte[]>();
    }

    public LdapAttribute(string attrName, string attrString)
        : this(attrName, new[] { attrString })
    {
    }

    public LdapAttribute(string attrName, string[] attrStrings)
        : this(attrName)
    {
        Values.AddRange(attrStrings.Select(Encoding.UTF8.GetBytes));
    }

    internal LdapAttribute(string attrName, IEnumerable<byte[]> values)
        : this(attrName)
    {
        Values.AddRange(values);
    }

    public byte[] ByteValue => Values.Count > 0 ? Values[0] : Array.Empty<byte>();

    public string StringValue => Encoding.UTF8.GetString(ByteValue);

    public string[] StringValueArray => Values.Select(v => Encoding.UTF8.GetString(v)).ToArray();
}
