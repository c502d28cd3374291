/*
 * Builds LDAP search filter strings. The And and Or subclasses collect attribute comparisons and
 * nested filters through chained calls, and ToString renders the whole tree recursively.
 */
using System.Text;

namespace AdStorage.Tools;

public abstract class LdapFilter
{
    protected List<Op> Ops { get; } = [];

    protected List<LdapFilter> Filters { get; } = new(1);

    public abstract string Operator { get; }

    public override string ToString()
    {
        // The operator wrapper appears only when more than one item exists: one op gives "(cn=x)",
        // two give "(&(cn=x)(sn=y))". Skipped ops still count, so one valid op plus one empty op
        // gives "(&(cn=x))". Ops always render before nested filters, whatever order they were
        // added in.
        int compositeFilterSize = Ops.Count + Filters.Count;
        string filterString = compositeFilterSize > 1
            ? "(" + Operator
            : ""; 

        foreach (var op in Ops)
        {
            // An op with a null or empty attribute or value is dropped without error.
            if (string.IsNullOrEmpty(op.Attribute) || string.IsNullOrEmpty(op.Value)) continue;
            var value = EscapeValue(op.Value);
            // LDAP filter syntax has no strict comparison, so LessThan and GreaterThan render as
            // inclusive <= and >=. Only the value is escaped; attribute names go in as given.
            filterString += op.OperatorLdap switch
            {
                OperatorLdap.Equal => $"({op.Attribute}={value})",
                OperatorLdap.NonEqual => $"(!({op.Attribute}={value}))",
                OperatorLdap.LessThan => $"({op.Attribute}<={value})",
                OperatorLdap.GreaterThan => $"({op.Attribute}>={value})",
                OperatorLdap.ContainsSubstring => $"({op.Attribute}=*{value}*)",
                _ => throw new ArgumentOutOfRangeException(nameof(op), op, null)
            };
        }
        
        foreach (var filter in Filters)
            filterString += filter?.ToString();

        filterString += compositeFilterSize > 1 ? ")" : "";
        return filterString;
    }

    /// <summary>
    /// Replaces *, (, ), NUL and a lone backslash with hex escapes. A backslash already followed by
    /// two hex digits is kept, so "a\2ab" is unchanged, "a\b" becomes "a\5cb", and
    /// BuildFilterOctetString output passes through intact.
    /// </summary>
    private static string EscapeValue(string value)
    {
        var builder = new StringBuilder(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            switch (c)
            {
                case '*': builder.Append("\\2a"); break;
                case '(': builder.Append("\\28"); break;
                case ')': builder.Append("\\29"); break;
                case '\0': builder.Append("\\00"); break;
                case '\\' when i + 2 < value.Length && Uri.IsHexDigit(value[i + 1]) && Uri.IsHexDigit(value[i + 2]):
                    builder.Append(c);
                    break;
                case '\\': builder.Append("\\5c"); break;
                default: builder.Append(c); break;
            }
        }

        return builder.ToString();
    }
}

public class LdapAndFilter : LdapFilter
{
    public override string Operator => "&";

    /// <summary>
    /// Returns the same instance, so calls can be chained and all add to one AND group.
    /// </summary>
    public LdapAndFilter And(string attributeName, OperatorLdap op, string value)
    {
        Ops.Add(new Op(attributeName, value, op));

        return this;
    }

    public LdapAndFilter And(LdapFilter filter)
    {
        Filters.Add(filter);

        return this;
    }
}

public class LdapOrFilter : LdapFilter
{
    public override string Operator => "|";

    /// <summary>
    /// Mirrors LdapAndFilter, but its items render under "|".
    /// </summary>
    public LdapOrFilter Or(string attributeName, OperatorLdap op, string value)
    {
        Ops.Add(new Op(attributeName, value, op));
        return this;
    }
    
    public LdapOrFilter Or(LdapFilter filter)
    {
        Filters.Add(filter);
        return this;
    }
}
