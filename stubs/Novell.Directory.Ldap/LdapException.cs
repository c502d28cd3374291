// Stand-in for Novell.Directory.Ldap.NETStandard (not served here): an LDAP error with its result
// code; the message is the result code's name, as the library gives it.
namespace Novell.Directory.Ldap;

public class LdapException : Exception
{
    internal const int OperationsError = 1;
    internal const int NoSuchAttribute = 16;
    internal const int NoSuchObject = 32;
    public const int InvalidCredentials = 49;
    internal const int ConnectError = 91;

    public LdapException(string message, int resultCode)
        : base(message)
    {
        ResultCode = resultCode;
    }

    public int ResultCode { get; }
}

/// <summary>
/// A search result that points to another server; this directory never sends one.
/// </summary>
public class LdapReferralException : LdapException
{
    public LdapReferralException(string message)
        : base(message, 10)
    {
    }
}
