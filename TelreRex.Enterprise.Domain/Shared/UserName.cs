using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace TelreRex.Enterprise.Domain.Shared;

/// <summary>
/// Login name with an optional domain, written DOMAIN\Name (or just Name without a domain).
/// Comparison ignores case, as domain logins do.
/// </summary>
[JsonConverter(typeof(ParsableJsonConverter<UserName>))]
[TypeConverter(typeof(ParsableTypeConverter<UserName>))]
public sealed record UserName(string Domain, string Name) : IParsable<UserName>
{
    private const char Separator = '\\';

    public static UserName Empty { get; } = new(string.Empty, string.Empty);

    /// <summary>
    /// The account this process runs under.
    /// </summary>
    public static UserName CreateFromEnvironment() => new(Environment.UserDomainName, Environment.UserName);

    /// <summary>
    /// Splits at the first backslash; text without one is a name with no domain.
    /// </summary>
    public static UserName Parse(string s) => Parse(s, null);

    public static UserName Parse(string s, IFormatProvider? provider)
    {
        ArgumentNullException.ThrowIfNull(s);
        var separatorIndex = s.IndexOf(Separator);
        return separatorIndex < 0
            ? new UserName(string.Empty, s)
            : new UserName(s[..separatorIndex], s[(separatorIndex + 1)..]);
    }

    public static bool TryParse([NotNullWhen(true)] string? s, IFormatProvider? provider, [MaybeNullWhen(false)] out UserName result)
    {
        result = s is null ? null : Parse(s, provider);
        return result is not null;
    }

    public bool Equals(UserName? other) =>
        other is not null
        && string.Equals(Domain, other.Domain, StringComparison.OrdinalIgnoreCase)
        && string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);

    public override int GetHashCode() => HashCode.Combine(
        StringComparer.OrdinalIgnoreCase.GetHashCode(Domain), StringComparer.OrdinalIgnoreCase.GetHashCode(Name));

    public override string ToString() => string.IsNullOrEmpty(Domain) ? Name : $"{Domain}{Separator}{Name}";
}
