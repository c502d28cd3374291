// Stand-in for Novell.Directory.Ldap.NETStandard (not served here). No Active Directory server can
// be had, so a connection talks to an in-memory directory (DirectoryServer) shared in the process
// per host:port, seeded on first use from the LDIF file that the environment variable
// LDAP_STANDIN_LDIF names. Bind checks the password, Search evaluates the filter, Modify changes
// the entry for real.
namespace Novell.Directory.Ldap;

public class LdapConnection : IDisposable
{
    public const int ScopeBase = 0;
    public const int ScopeOne = 1;
    public const int ScopeSub = 2;

    private DirectoryServer? _server;
    private string? _boundDn;

    public bool Connected => _server is not null;

    public void Connect(string host, int port)
    {
        _server = DirectoryServer.Get(host, port);
        _boundDn = null;
    }

    /// <summary>
    /// A simple bind. An empty password gives an anonymous connection, which may not search.
    /// </summary>
    public void Bind(string dn, string passwd)
    {
        _boundDn = Server.Bind(dn, passwd);
    }

    public ILdapSearchResults Search(string @base, int scope, string filter, string[] attrs, bool typesOnly)
    {
        return new LdapSearchResults(Server.Search(BoundDn, @base, scope, filter, attrs));
    }

    public LdapEntry Read(string dn, string[] attrs)
    {
        return Server.Search(BoundDn, dn, ScopeBase, string.Empty, attrs)[0];
    }

    public void Modify(string dn, LdapModification mod)
    {
        Server.Modify(BoundDn, dn, mod);
    }

    public void Disconnect()
    {
        _server = null;
        _boundDn = null;
    }

    public void Dispose()
    {
        Disconnect();
    }

    private DirectoryServer Server =>
        _server ?? throw new LdapException("Connection closed", LdapException.ConnectError);

    private string BoundDn =>
        _boundDn ?? throw new LdapException("Operations Error", LdapException.OperationsError);
}
