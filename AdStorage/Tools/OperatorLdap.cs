namespace AdStorage.Tools;

/// <summary>
/// The comparison of one Op; LdapFilter renders each one.
/// </summary>
public enum OperatorLdap
{
    Equal,
    NonEqual,
    LessThan,
    GreaterThan,
    ContainsSubstring
}
