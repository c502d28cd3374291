/*
 * Formats bytes for an LDAP filter as a backslash plus two upper-case hex digits each, e.g. {0x0A,
 * 0xFF} gives \0A\FF.
 */
using System.Text;

namespace AdStorage;

internal static class StringHelper
{
    public static string BuildFilterOctetString(byte[] bytes)
    {
        if (bytes.Length == 0)
            return string.Empty;
        
        return bytes.Aggregate(new StringBuilder(), (builder, value) =>
            builder.Append("\\").Append(value.ToString("X2"))).ToString();
    }
}
