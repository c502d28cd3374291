// Part of the Novell.Directory.Ldap stand-in: parses a search filter (RFC 4515: and, or, not,
// equality, presence, substrings, >=, <=, ~=, and the extensible match with Active Directory's
// bitwise rules 1.2.840.113556.1.4.803 / .804) and evaluates it against an entry's attributes.
// Text compares without regard to case, DN-valued attributes as DNs, binary values byte by byte.
using System.Text;

namespace Novell.Directory.Ldap;

/// <summary>
/// Turns the filter text into a predicate that DirectoryServer runs over each entry itself, where
/// the real library only encodes the filter for the server. ParseFilter walks the text recursively
/// with one shared position, building and, or and not closures around ParseItem's leaf tests. Parse
/// rejects any text left over after the outer parenthesis. A blank filter matches every entry.
/// </summary>
internal static class LdapFilterParser
{
    private const string BitAndRule = "1.2.840.113556.1.4.803";
    private const string BitOrRule = "1.2.840.113556.1.4.804";

    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// The attribute lookup gives an attribute's values, or null when the entry has none.
    /// </summary>
    public delegate bool Matcher(Func<string, List<byte[]>?> values);

    public static Matcher Parse(string filter)
    {
        if (string.IsNullOrWhiteSpace(filter))
        {
            return _ => true;
        }

        var position = 0;
        var result = ParseFilter(filter.Trim(), ref position);
        if (position != filter.Trim().Length)
        {
            throw BadFilter();
        }

        return result;
    }

    private static Matcher ParseFilter(string s, ref int i)
    {
        if (i >= s.Length || s[i] != '(')
        {
            throw BadFilter();
        }

        i++;
        Matcher result;
        switch (s[i])
        {
            case '&':
            {
                i++;
                var parts = ParseList(s, ref i);
                result = v => parts.All(p => p(v));
                break;
            }
            case '|':
            {
                i++;
                var parts = ParseList(s, ref i);
                result = v => parts.Any(p => p(v));
                break;
            }
            case '!':
            {
                i++;
                var part = ParseFilter(s, ref i);
                result = v => !part(v);
                break;
            }
            default:
            {
                var end = i;
                while (end < s.Length && s[end] != ')')
                {
                    end++;
                }

                result = ParseItem(s[i..end]);
                i = end;
                break;
            }
        }

        if (i >= s.Length || s[i] != ')')
        {
            throw BadFilter();
        }

        i++;
        return result;
    }

    private static List<Matcher> ParseList(string s, ref int i)
    {
        var parts = new List<Matcher>();
        while (i < s.Length && s[i] == '(')
        {
            parts.Add(ParseFilter(s, ref i));
        }

        return parts;
    }

    private static Matcher ParseItem(string item)
    {
        var eq = item.IndexOf('=');
        if (eq <= 0)
        {
            throw BadFilter();
        }

        var left = item[..eq];
        var right = item[(eq + 1)..];
        switch (left[^1])
        {
            case '>':
            {
                var attr = left[..^1];
                var value = Unescape(right);
                return v => v(attr)?.Any(x => Order(x, value) >= 0) == true;
            }
            case '<':
            {
                var attr = left[..^1];
                var value = Unescape(right);
                return v => v(attr)?.Any(x => Order(x, value) <= 0) == true;
            }
            case '~':
            {
                var attr = left[..^1];
                var value = Unescape(right);
                return v => v(attr)?.Any(x => AreEqual(attr, x, value)) == true;
            }
            case ':':
            {
                var parts = left[..^1].Split(':');
                var attr = parts[0];
                // A :dn: part is dropped, so the attributes in the entry's DN components are not
                // matched as RFC 4515 asks.
                var rule = parts.Skip(1).LastOrDefault(p => !p.Equals("dn", StringComparison.OrdinalIgnoreCase));
                var value = Unescape(right);
                return v => v(attr)?.Any(x => Extensible(attr, rule, x, value)) == true;
            }
        }

        if (right == "*")
        {
            return v => v(left) is { Count: > 0 };
        }

        if (right.Contains('*'))
        {
            var pieces = right.Split('*').Select(p => Text(Unescape(p))).ToArray();
            return v => v(left)?.Any(x => IsSubstring(Text(x), pieces)) == true;
        }

        var assertion = Unescape(right);
        return v => v(left)?.Any(x => AreEqual(left, x, assertion)) == true;
    }

    private static bool AreEqual(string attr, byte[] value, byte[] assertion)
    {
        if (value.AsSpan().SequenceEqual(assertion))
        {
            return true;
        }

        if (!TryText(value, out var text) || !TryText(assertion, out var asserted))
        {
            return false;
        }

        if (DirectoryServer.IsDnAttribute(attr))
        {
            return DirectoryServer.NormalizeDn(text) == DirectoryServer.NormalizeDn(asserted);
        }

        // objectCategory holds the schema entry's DN, "CN=Person,CN=Schema,...", and is matched by
        // the short name "person" as well.
        if (attr.Equals("objectCategory", StringComparison.OrdinalIgnoreCase) && text.Contains('='))
        {
            var first = text.Split(',')[0];
            text = first[(first.IndexOf('=') + 1)..];
        }

        return text.Equals(asserted, StringComparison.OrdinalIgnoreCase);
    }

    private static bool Extensible(string attr, string? rule, byte[] value, byte[] assertion)
    {
        if (rule is BitAndRule or BitOrRule)
        {
            if (!long.TryParse(Text(value), out var bits) || !long.TryParse(Text(assertion), out var mask))
            {
                return false;
            }

            return rule == BitAndRule ? (bits & mask) == mask : (bits & mask) != 0;
        }

        // Any other named rule never matches, including Active Directory's in-chain rule
        // 1.2.840.113556.1.4.1941, which Active Directory evaluates by following member links.
        return rule is null && AreEqual(attr, value, assertion);
    }

    private static int Order(byte[] value, byte[] assertion)
    {
        var text = Text(value);
        var asserted = Text(assertion);
        return long.TryParse(text, out var a) && long.TryParse(asserted, out var b)
            ? a.CompareTo(b)
            : string.Compare(text, asserted, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// pieces come from splitting the pattern at "*": the first must start the value, the last end
    /// it, and those between follow each other in order.
    /// </summary>
    private static bool IsSubstring(string text, string[] pieces)
    {
        if (!text.StartsWith(pieces[0], StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var at = pieces[0].Length;
        for (var k = 1; k < pieces.Length - 1; k++)
        {
            var found = text.IndexOf(pieces[k], at, StringComparison.OrdinalIgnoreCase);
            if (found < 0)
            {
                return false;
            }

            at = found + pieces[k].Length;
        }

        var last = pieces[^1];
        return text.Length - at >= last.Length && text.EndsWith(last, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// "\XX" stands for the byte XX; every other character for its UTF-8 bytes.
    /// </summary>
    private static byte[] Unescape(string value)
    {
        var bytes = new List<byte>();
        var run = new StringBuilder();
        for (var i = 0; i < value.Length; i++)
        {
            if (value[i] == '\\' && i + 2 < value.Length && Uri.IsHexDigit(value[i + 1]) && Uri.IsHexDigit(value[i + 2]))
            {
                bytes.AddRange(Encoding.UTF8.GetBytes(run.ToString()));
                run.Clear();
                bytes.Add(Convert.ToByte(value.Substring(i + 1, 2), 16));
                i += 2;
            }
            else
            {
                run.Append(value[i]);
            }
        }

        bytes.AddRange(Encoding.UTF8.GetBytes(run.ToString()));
        return bytes.ToArray();
    }

    private static bool TryText(byte[] value, out string text)
    {
        try
        {
            text = StrictUtf8.GetString(value);
            return true;
        }
        catch (DecoderFallbackException)
        {
            text = string.Empty;
            return false;
        }
    }

    private static string Text(byte[] value) => Encoding.UTF8.GetString(value);

    private static LdapException BadFilter() => new("Filter Error", 87);
}
