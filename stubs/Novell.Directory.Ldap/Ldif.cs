// Part of the Novell.Directory.Ldap stand-in: reads the entries of an LDIF file (RFC 2849 content
// records: "dn:", "attr: value", "attr:: base64", folded lines starting with a blank, "#" comments).
using System.Text;

namespace Novell.Directory.Ldap;

/// <summary>
/// Entries end at blank lines. Lines before a dn:, such as version: 1, are dropped, and changetype
/// lines and "&lt;" URL values become plain values.
/// </summary>
internal static class Ldif
{
    public static IEnumerable<(string Dn, List<(string Name, byte[] Value)> Attributes)> Read(string path)
    {
        var lines = new List<string>();
        foreach (var raw in File.ReadLines(path))
        {
            if (raw.StartsWith(' ') && lines.Count > 0)
            {
                lines[^1] += raw[1..];
            }
            else
            {
                lines.Add(raw);
            }
        }

        string? dn = null;
        var attributes = new List<(string Name, byte[] Value)>();
        foreach (var line in lines.Append(string.Empty))
        {
            if (line.StartsWith('#'))
            {
                continue;
            }

            if (line.Trim().Length == 0)
            {
                if (dn is not null)
                {
                    yield return (dn, attributes);
                }

                dn = null;
                attributes = new List<(string Name, byte[] Value)>();
                continue;
            }

            var colon = line.IndexOf(':');
            var name = line[..colon].Trim();
            var value = line.Length > colon + 1 && line[colon + 1] == ':'
                ? Convert.FromBase64String(line[(colon + 2)..].Trim())
                : Encoding.UTF8.GetBytes(line[(colon + 1)..].TrimStart());
            if (name.Equals("dn", StringComparison.OrdinalIgnoreCase))
            {
                dn = Encoding.UTF8.GetString(value);
            }
            else if (dn is not null)
            {
                attributes.Add((name, value));
            }
        }
    }
}
