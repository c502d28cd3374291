// Part of the Novell.Directory.Ldap stand-in: the in-memory directory that plays the Active
// Directory server. Entries come from an LDIF file (values "attr: text" or "attr:: base64"; an
// objectGUID may also be written as a GUID text). As in Active Directory, distinguishedName and
// memberOf are kept by the directory itself, the password (userPassword) is never returned,
// accounts with userAccountControl bit 2 cannot bind, and a bind name may be "DOMAIN\account",
// "account@upn" or a DN, DOMAIN being the first dc= of the top entry.
using System.Collections.Concurrent;
using System.Text;

namespace Novell.Directory.Ldap;

/// <summary>
/// Keeps the directory in memory instead of on a network server. Get loads the LDIF seed file once
/// per host:port and caches it for the process. Bind, Search and Modify then read and change those
/// entries under one lock. Changes therefore outlive a connection, but they are never written back
/// to the file, and changing the seed variable later does not reload an address already cached.
/// </summary>
internal sealed class DirectoryServer
{
    internal const string SeedFileVariable = "LDAP_STANDIN_LDIF";

    private const string PasswordAttribute = "userPassword";
    private const string GuidAttribute = "objectGUID";
    private static readonly string[] DnAttributes = { "distinguishedName", "member", "memberOf" };

    private static readonly ConcurrentDictionary<string, DirectoryServer> Servers = new(StringComparer.OrdinalIgnoreCase);

    private readonly object _syncRoot = new();
    private readonly List<Entry> _entries = new();
    private readonly string _domainName;

    private DirectoryServer(string ldifPath)
    {
        foreach (var (dn, attributes) in Ldif.Read(ldifPath))
        {
            var entry = new Entry(dn);
            foreach (var (name, value) in attributes)
            {
                var bytes = name.Equals(GuidAttribute, StringComparison.OrdinalIgnoreCase)
                            && Guid.TryParse(Encoding.UTF8.GetString(value), out var guid)
                    ? guid.ToByteArray()
                    : value;
                entry.Add(name, bytes);
            }

            _entries.Add(entry);
        }

        var top = _entries.OrderBy(e => e.Dn.Length).FirstOrDefault();
        // The domain accepted in DOMAIN\account is the value of the first dc= of the shortest DN,
        // e.g. "corp" for DC=corp,DC=example,DC=com. Active Directory instead takes the NetBIOS
        // domain name, which can differ from that label.
        _domainName = top is null
            ? string.Empty
            : SplitDn(top.Dn).Select(SplitRdn).FirstOrDefault(r => r.Type.Equals("dc", StringComparison.OrdinalIgnoreCase)).Value ?? string.Empty;
    }

    /// <summary>
    /// The server at host:port. With no seed file set or found, nothing answers there.
    /// </summary>
    public static DirectoryServer Get(string host, int port)
    {
        var path = Environment.GetEnvironmentVariable(SeedFileVariable);
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            throw new LdapException("Connect Error", LdapException.ConnectError);
        }

        return Servers.GetOrAdd($"{host}:{port}", _ => new DirectoryServer(path));
    }

    /// <summary>
    /// Returns the DN bound to, or null for an anonymous bind (empty password).
    /// </summary>
    public string? Bind(string name, string password)
    {
        if (string.IsNullOrEmpty(password))
        {
            return null;
        }

        lock (_syncRoot)
        {
            Entry? entry;
            var slash = name.IndexOf('\\');
            if (slash >= 0)
            {
                entry = name[..slash].Equals(_domainName, StringComparison.OrdinalIgnoreCase)
                    ? FindBy("sAMAccountName", name[(slash + 1)..])
                    : null;
            }
            else if (name.Contains('@'))
            {
                entry = FindBy("userPrincipalName", name);
            }
            else if (name.Contains('='))
            {
                entry = Find(name);
            }
            else
            {
                entry = FindBy("sAMAccountName", name);
            }

            var isDisabled = entry?.Get("userAccountControl") is [var control, ..]
                             && long.TryParse(Encoding.UTF8.GetString(control), out var flags) && (flags & 2) != 0;
            if (entry is null || isDisabled
                              || entry.Get(PasswordAttribute) is not [var stored, ..]
                              || Encoding.UTF8.GetString(stored) != password)
            {
                throw new LdapException("Invalid Credentials", LdapException.InvalidCredentials);
            }

            return entry.Dn;
        }
    }

    /// <summary>
    /// Once bound, any account may read every entry: boundDn is not checked against access rights
    /// the way Active Directory checks them.
    /// </summary>
    public IReadOnlyList<LdapEntry> Search(string boundDn, string @base, int scope, string filter, string[]? attrs)
    {
        var match = LdapFilterParser.Parse(filter);
        lock (_syncRoot)
        {
            var baseDn = NormalizeDn(@base);
            if (Find(@base) is null)
            {
                throw new LdapException("No Such Object", LdapException.NoSuchObject);
            }

            var all = attrs is null || attrs.Length == 0 || attrs.Contains("*");
            var result = new List<LdapEntry>();
            foreach (var entry in _entries)
            {
                var dn = NormalizeDn(entry.Dn);
                var inScope = scope switch
                {
                    LdapConnection.ScopeBase => dn == baseDn,
                    LdapConnection.ScopeOne => ParentDn(dn) == baseDn,
                    _ => dn == baseDn || dn.EndsWith("," + baseDn, StringComparison.Ordinal)
                };
                if (!inScope)
                {
                    continue;
                }

                var view = View(entry);
                if (!match(name => view.TryGetValue(name, out var values) ? values : null))
                {
                    continue;
                }

                result.Add(new LdapEntry(entry.Dn, view
                    .Where(a => !a.Key.Equals(PasswordAttribute, StringComparison.OrdinalIgnoreCase))
                    .Where(a => all || attrs!.Contains(a.Key, StringComparer.OrdinalIgnoreCase))
                    .Select(a => new LdapAttribute(a.Key, a.Value))));
            }

            return result;
        }
    }

    /// <summary>
    /// Any bound account may change any entry, and no schema or value syntax is checked, unlike in
    /// Active Directory.
    /// </summary>
    public void Modify(string boundDn, string dn, LdapModification modification)
    {
        lock (_syncRoot)
        {
            var entry = Find(dn) ?? throw new LdapException("No Such Object", LdapException.NoSuchObject);
            var name = modification.Attribute.Name;
            var values = modification.Attribute.Values;
            switch (modification.Op)
            {
                case LdapModification.Replace:
                    entry.Attributes.Remove(name);
                    values.ForEach(v => entry.Add(name, v));
                    break;
                case LdapModification.Delete:
                    var current = entry.Get(name)
                                  ?? throw new LdapException("No Such Attribute", LdapException.NoSuchAttribute);
                    if (values.Count == 0)
                    {
                        entry.Attributes.Remove(name);
                        break;
                    }

                    foreach (var value in values)
                    {
                        if (current.RemoveAll(v => v.AsSpan().SequenceEqual(value)) == 0)
                        {
                            throw new LdapException("No Such Attribute", LdapException.NoSuchAttribute);
                        }
                    }

                    if (current.Count == 0)
                    {
                        entry.Attributes.Remove(name);
                    }

                    break;
                // Add, which is op 0 in the library, is not handled and ends here with result code
                // 2, where a real server would add the values.
                default:
                    throw new LdapException("Protocol Error", 2);
            }
        }
    }

    /// <summary>
    /// The entry's stored attributes plus distinguishedName and memberOf, which the directory
    /// keeps: memberOf lists every group whose member values name the entry.
    /// </summary>
    private Dictionary<string, List<byte[]>> View(Entry entry)
    {
        var view = new Dictionary<string, List<byte[]>>(entry.Attributes, StringComparer.OrdinalIgnoreCase)
        {
            ["distinguishedName"] = new() { Encoding.UTF8.GetBytes(entry.Dn) }
        };
        var dn = NormalizeDn(entry.Dn);
        var groups = _entries
            .Where(g => g.Get("member")?.Any(m => NormalizeDn(Encoding.UTF8.GetString(m)) == dn) == true)
            .Select(g => Encoding.UTF8.GetBytes(g.Dn))
            .ToList();
        if (groups.Count > 0)
        {
            view["memberOf"] = groups;
        }

        return view;
    }

    private Entry? Find(string dn)
    {
        var normalized = NormalizeDn(dn);
        return _entries.FirstOrDefault(e => NormalizeDn(e.Dn) == normalized);
    }

    private Entry? FindBy(string attribute, string value)
    {
        return _entries.FirstOrDefault(e => e.Get(attribute) is [var v, ..]
                                            && Encoding.UTF8.GetString(v).Equals(value, StringComparison.OrdinalIgnoreCase));
    }

    internal static bool IsDnAttribute(string name) => DnAttributes.Contains(name, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Lower case, without the blanks around "," and "=", so equal names compare equal as text.
    /// </summary>
    internal static string NormalizeDn(string dn)
    {
        return string.Join(",", SplitDn(dn).Select(SplitRdn).Select(r => $"{r.Type}={r.Value}")).ToLowerInvariant();
    }

    private static string? ParentDn(string normalizedDn)
    {
        var rdns = SplitDn(normalizedDn);
        return rdns.Count > 1 ? string.Join(",", rdns.Skip(1)) : null;
    }

    private static List<string> SplitDn(string dn)
    {
        var parts = new List<string>();
        var start = 0;
        for (var i = 0; i < dn.Length; i++)
        {
            if (dn[i] == '\\')
            {
                i++;
            }
            else if (dn[i] == ',')
            {
                parts.Add(dn[start..i]);
                start = i + 1;
            }
        }

        if (dn.Trim().Length > 0)
        {
            parts.Add(dn[start..]);
        }

        return parts;
    }

    private static (string Type, string Value) SplitRdn(string rdn)
    {
        var eq = rdn.IndexOf('=');
        return eq < 0 ? (rdn.Trim(), string.Empty) : (rdn[..eq].Trim(), rdn[(eq + 1)..].Trim());
    }

    private sealed class Entry(string dn)
    {
        public string Dn { get; } = dn;

        public Dictionary<string, List<byte[]>> Attributes { get; } = new(StringComparer.OrdinalIgnoreCase);

        public List<byte[]>? Get(string name) => Attributes.TryGetValue(name, out var values) ? values : null;

        public void Add(string name, byte[] value)
        {
            if (!Attributes.TryGetValue(name, out var values))
            {
                Attributes[name] = values = new List<byte[]>();
            }

            values.Add(value);
        }
    }
}
