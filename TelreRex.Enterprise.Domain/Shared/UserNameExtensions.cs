namespace TelreRex.Enterprise.Domain.Shared;

public static class UserNameExtensions
{
    /// <summary>
    /// Same name, ignoring case; the domains must match only when both names have one, so "admin"
    /// matches "CORP\admin".
    /// </summary>
    public static bool IsApproximatelyEqual(this UserName name, UserName other) =>
        string.Equals(name.Name, other.Name, StringComparison.OrdinalIgnoreCase)
        && (string.IsNullOrEmpty(name.Domain) || string.IsNullOrEmpty(other.Domain)
            || string.Equals(name.Domain, other.Domain, StringComparison.OrdinalIgnoreCase));
}
