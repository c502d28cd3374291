/*
 * Builds the repository from an already-created directory client and optional root group, storing
 * them with the configuration, attribute names and logger, and giving it fresh, empty caches for
 * server permissions, roles and users.
 */
using System;
using AdStorage.AdRepository.Cache;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace AdStorage.AdRepository;

public partial class AdUsersRepository
{
    /// <summary>
    /// Every cache is created with the same refresh period; CreateAsync builds the LDAP client and
    /// resolves the root group first.
    /// </summary>
    private AdUsersRepository(UserPermissionsReaderWriter ldapClient, UserGroupId? rootGroupId,
        DomainConfiguration configuration, LDAPAttributesNames ldapAttributesNames, TimeSpan cacheRefreshPeriod,
        ILdapLogger logger)
    {
        LdapClient = ldapClient;
        // A null root group id is stored as given, with no default put in its place.
        _rootGroupId = rootGroupId;
        Configuration = configuration;
        LDAPAttributesNames = ldapAttributesNames;
        Logger = logger;

        VideoServersPermissionsCache = new VideoServersPermissionsCache(cacheRefreshPeriod);
        AnalyticsServersPermissionsCache = new AnalyticsServersPermissionsCache(cacheRefreshPeriod);
        NvrServersPermissionsCache = new NvrServersPermissionsCache(cacheRefreshPeriod);
        RolesCache = new RolesCache(cacheRefreshPeriod);
        // UsersCache holds three MemoryCache instances and is IDisposable, so this object owns it.
        UsersCache = new UsersCache(cacheRefreshPeriod);
    }
}
