// Stand-in for Novell.Directory.Ldap.NETStandard (not served here): the entries a search found,
// read one by one with HasMore and Next.
using System.Collections;

namespace Novell.Directory.Ldap;

/// <summary>
/// Results come from a finished list, and ResponseControls is always empty here, so server controls
/// such as paging cookies never come back.
/// </summary>
public interface ILdapSearchResults : IEnumerable<LdapEntry>
{
    int Count { get; }

    LdapControl[] ResponseControls { get; }

    bool HasMore();

    LdapEntry Next();
}

public class LdapControl
{
}

internal sealed class LdapSearchResults(IReadOnlyList<LdapEntry> entries) : ILdapSearchResults
{
    private int _next;

    public int Count => entries.Count;

    public LdapControl[] ResponseControls => Array.Empty<LdapControl>();

    public bool HasMore() => _next < entries.Count;

    public LdapEntry Next()
    {
        if (!HasMore())
        {
            throw new ArgumentOutOfRangeException(nameof(Next), "No more search results");
        }

        return entries[_next++];
    }

    public IEnumerator<LdapEntry> GetEnumerator()
    {
        while (HasMore())
        {
            yield return Next();
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
