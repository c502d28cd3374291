/*
 * Reads and writes role, user, group and per-server permission data in an LDAP directory over one
 * bound connection that a one-minute timer checks and rebuilds when it has dropped. Most reads go
 * through EnumerateEntries, which runs the search on a background task and streams each mapped
 * entry through a channel; callers take the first item or collect all of them. Every request is
 * wrapped in RequestWithExceptionsHandling, which turns failures into reporter calls plus a
 * fallback value and retries once after a closed connection has been replaced. AttributesReader
 * turns entries into domain objects and JSON-encoded attribute values, while FiltersBuilder
 * composes the search filters. Writes first find an object's DN by its GUID, then replace or
 * delete one attribute.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using AdStorage.Entities;
using AdStorage.Tools;
using Microsoft.Extensions.Caching.Memory;
using TelreRex.Enterprise.Commons;
using TelreRex.Enterprise.Domain;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using Novell.Directory.Ldap;

namespace AdStorage.AdRepository {
    /// <summary>
    /// Owns a single LdapConnection that is shared by every method. The timer thread may swap that
    /// connection at any time, so requests read the LdapConnection property afresh on each call.
    /// </summary>
    internal class UserPermissionsReaderWriter : IDisposable {
        /// <summary>
        /// The first check runs one interval after construction, and later checks follow at the
        /// same spacing.
        /// </summary>
        private static readonly TimeSpan ConnectionCheckInterval = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Guards _isDisposed and the swap of LdapConnection, so that Dispose and
        /// CheckAndUpdateConnection never interleave their check-and-replace steps.
        /// </summary>
        private readonly object _syncRoot = new();
        /// <summary>
        /// Its callback ignores the bool from CheckAndUpdateConnection, so a failed reconnect is
        /// only logged and is tried again on the next tick.
        /// </summary>
        private readonly Timer _timer;

        /// <summary>
        /// Once set, CheckAndUpdateConnection stops replacing the connection and reports success
        /// without doing anything.
        /// </summary>
        private bool _isDisposed;

        private LDAPAttributesNames LDAPAttributesNames { get; }

        /// <summary>
        /// The setter is used only by CheckAndUpdateConnection, which installs a freshly bound
        /// connection in place of one that is no longer connected.
        /// </summary>
        private LdapConnection LdapConnection { get; set; }

        private DomainConfiguration Configuration { get; }

        /// <summary>
        /// Used as the domain part of every UserIdentity and UserName built from directory entries,
        /// and as one side of the comparison in CheckDomain.
        /// </summary>
        private string DomainName => Configuration.Domain;

        /// <summary>
        /// Base DN for the subtree searches, and the top node when no group is given to the tree
        /// and listing methods.
        /// </summary>
        private string RootDistinguishedName => Configuration.RootDistinguishedName;

        private ILdapLogger Logger { get; }

        /// <summary>
        /// Private so that instances come only from Create, which hands over a connection that is
        /// already bound.
        /// </summary>
        private UserPermissionsReaderWriter(LdapConnection ldapConnection, DomainConfiguration configuration, LDAPAttributesNames ldapAttributesNames, ILdapLogger logger) {
            Configuration = configuration;
            LDAPAttributesNames = ldapAttributesNames;
            Logger = logger;
            LdapConnection = ldapConnection;
            // The timer starts here, so the periodic connection check is live as soon as the
            // object exists.
            _timer = new Timer(_ => CheckAndUpdateConnection(), null, ConnectionCheckInterval, ConnectionCheckInterval);
        }

        /// <summary>
        /// Connects and binds synchronously before the object is built, so an unreachable server or
        /// bad credentials make this call throw and no instance is returned.
        /// </summary>
        public static UserPermissionsReaderWriter Create(DomainConfiguration configuration, LDAPAttributesNames ldapAttributesNames, ILdapLogger reporter) {
            var connection = CreateConnection(configuration);
            return new UserPermissionsReaderWriter(connection, configuration, ldapAttributesNames, reporter);
        }

        /// <summary>
        /// A second call returns at once. The flag is set under the lock before the connection is
        /// closed, so a timer callback that runs afterwards sees _isDisposed and will not install a
        /// new connection.
        /// </summary>
        public void Dispose() {
            lock (_syncRoot) {
                if (_isDisposed) {
                    return;
                }
                _isDisposed = true;
            }
            // The connection and timer are released outside the lock.
            LdapConnection.Disconnect();
            LdapConnection.Dispose();
            _timer.Dispose();
        }

        /// <summary>
        /// Opens and binds a new connection from the configuration, and is used both at creation
        /// and on reconnect. Connect or Bind errors are not caught here.
        /// </summary>
        private static LdapConnection CreateConnection(DomainConfiguration configuration) {
            var connection = new LdapConnection();
            connection.Connect(configuration.Address, configuration.Port);
            // Prefixes the account with the domain when one is set. For example, Domain "CORP" and
            // Name "svc" give "CORP\svc", while an empty Domain gives just "svc".
            var userName = string.IsNullOrEmpty(configuration.Domain) ? configuration.Name : $@"{configuration.Domain}\{configuration.Name}";
            connection.Bind(userName, configuration.Password);
            return connection;
        }

        /// <summary>
        /// A fresh reader is made on each call. It holds only the attribute-name map, so making one
        /// per use costs little.
        /// </summary>
        private AttributesReader CreateReader() {
            return new AttributesReader(LDAPAttributesNames);
        }

        private FiltersBuilder CreateFiltersBuilder() {
            return new FiltersBuilder(LDAPAttributesNames);
        }

        /// <summary>
        /// Returns false only when a new connection cannot be made; both the timer and
        /// RequestWithExceptionsHandling call it. It also returns true when the current connection
        /// still reports Connected, so a request that failed with "Connection closed" is retried
        /// even if nothing was replaced.
        /// </summary>
        private bool CheckAndUpdateConnection() {
            lock (_syncRoot) {
                // A disposed instance never reconnects, and a live connection is left alone.
                if (_isDisposed || LdapConnection.Connected) {
                    return true;
                }
                LdapConnection newConnection;
                try {
                    newConnection = CreateConnection(Configuration);
                } catch (Exception e) {
                    Logger.LdapConnectionFailed(e);
                    return false;
                }
                // The new connection is installed before the old one is closed, so requests that
                // read LdapConnection after this point get the working one.
                var oldConnection = LdapConnection;
                LdapConnection = newConnection;
                // Failures while closing the old, already broken connection are swallowed, so they
                // cannot undo the swap.
                try {
                    oldConnection.Disconnect();
                    oldConnection.Dispose();
                } catch (Exception) {
                    // ignored
                }
                return true;
            }
        }

        /// <summary>
        /// Each of these three wrappers passes the attribute list and the entry mapper for one
        /// server kind to TryGetPermissionsAsync. They differ only in which permissions attribute
        /// is read.
        /// </summary>
        public Task<RolePermissionsDTO<VideoServerPermissionsDTO>?> TryGetVideoServersPermissionsAsync(RoleId roleId, IRepositoryReporter reporter, CancellationToken cancellationToken) {
            return TryGetPermissionsAsync(roleId, CreateReader().ReadRolePermissionsForVideoServersAttributes, CreateReader().ReadRolePermissionsForVideoServers, reporter, cancellationToken);
        }

        public Task<RolePermissionsDTO<AnalyticsServerPermissionsDTO>?> TryGetAnalyticsServersPermissionsAsync(RoleId roleId, IRepositoryReporter reporter, CancellationToken cancellationToken) {
            return TryGetPermissionsAsync(roleId, CreateReader().ReadRolePermissionsForAnalyticsServersAttributes, CreateReader().ReadRolePermissionsForAnalyticsServers, reporter, cancellationToken);
        }

        public Task<RolePermissionsDTO<NvrServerPermissionsDTO>?> TryGetNvrServersPermissionsAsync(RoleId roleId, IRepositoryReporter reporter, CancellationToken cancellationToken) {
            return TryGetPermissionsAsync(roleId, CreateReader().ReadRolePermissionsForNvrServersAttributes, CreateReader().ReadRolePermissionsForNvrServers, reporter, cancellationToken);
        }

        /// <summary>
        /// Searches the whole subtree for a group-class entry whose objectGuid equals the role id,
        /// and maps the first hit with read. A missing role is reported as a database integrity
        /// violation and gives null, not an empty permission list.
        /// </summary>
        private async Task<TRolePermissionsDTO?> TryGetPermissionsAsync<TRolePermissionsDTO>(RoleId roleId, string[] attributes, Func<LdapEntry, TRolePermissionsDTO> read, IRepositoryReporter reporter, CancellationToken cancellationToken) where TRolePermissionsDTO : class {
            // The id's bytes are rendered as an octet-string filter value, so the GUID is matched
            // byte for byte against the binary attribute.
            var objectGuidFilter = StringHelper.BuildFilterOctetString(roleId.ToByteArray());
            var filter = CreateFiltersBuilder()
                        .BuildRolesFilter()
                        .And(LDAPAttributesNames.ObjectGuid, OperatorLdap.Equal, objectGuidFilter);
            var result = await EnumerateEntries(RootDistinguishedName, filter, attributes, read, LdapConnection.ScopeSub, reporter, cancellationToken).FirstOrDefaultAsync(cancellationToken);
            if (result is null) {
                reporter.DatabaseIntegrityViolated($"TryGetPermissionsAsync: Role '{roleId}' not found.");
                return null;
            }
            return result;
        }

        /// <summary>
        /// Maps LdapEntry objects to domain types and serializes the JSON values that are stored in
        /// custom attributes. Each public Read…Attributes list names exactly the attributes that
        /// the matching Read method needs from the search.
        /// </summary>
        private class AttributesReader {
            /// <summary>
            /// Web defaults give camelCase names and case-insensitive reads. Serialize and
            /// Deserialize share these options so stored values round-trip.
            /// </summary>
            private static JsonSerializerOptions JsonSerializerOptions { get; } = new(JsonSerializerDefaults.Web);

            private LDAPAttributesNames LDAPAttributesNames { get; }

            public AttributesReader(LDAPAttributesNames ldapAttributesNames) {
                LDAPAttributesNames = ldapAttributesNames;
            }

            /// <summary>
            /// JSON shape of the subject-properties attribute: a single LocalSecurity member.
            /// </summary>
            public record SubjectPropertiesDTO(SubjectLocalSecurity LocalSecurity);

            public string[] ReadGroupDescriptionAttributes => new[] { LDAPAttributesNames.ObjectGuid, LDAPAttributesNames.GroupName };

            /// <summary>
            /// A missing objectGuid gives Guid.Empty and a missing name gives an empty string, so
            /// this mapper does not throw for those two attributes.
            /// </summary>
            public InternalGroupDescription ReadGroupDescription(LdapEntry ldapEntry) {
                var guidAttr = ldapEntry.GetAttribute(LDAPAttributesNames.ObjectGuid);
                var guid = guidAttr is not null ? ReadGuid(guidAttr) : Guid.Empty;
                var name = ReadGroupName(ldapEntry);
                return new InternalGroupDescription(new(guid), ldapEntry.Dn, name);
            }

            /// <summary>
            /// A value that is not exactly 16 bytes is parsed as GUID text. Exactly 16 bytes are
            /// passed to the Guid byte-array constructor.
            /// </summary>
            private static Guid ReadGuid(LdapAttribute attribute) {
                return attribute.ByteValue.Length != 16 ? Guid.Parse(attribute.StringValue) : new Guid(attribute.ByteValue);
            }

            private string ReadGroupName(LdapEntry ldapEntry) {
                var attribute = ldapEntry.GetAttribute(LDAPAttributesNames.GroupName);
                return attribute is null ? string.Empty : attribute.StringValue;
            }

            /// <summary>
            /// Builds the profile, auth-server flag and local-security settings from three
            /// attributes. Each attribute may be missing without failing the read.
            /// </summary>
            private SubjectProperties ReadSubjectProperties(LdapEntry ldapEntry) {
                var profileName = ReadProfileName(ldapEntry);
                // Any non-whitespace value counts as true. This matches
                // TryModifyObjectUseAuthServer, which writes "true" or deletes the attribute.
                var useAuthServer = !string.IsNullOrWhiteSpace(ReadAttributeStringValueOrEmpty(ldapEntry, LDAPAttributesNames.DomUseAuthServer));
                // A missing attribute, an empty value or JSON that cannot be parsed all give null
                // here.
                var subjectPropertiesDTO = DeserializeOrDefault<SubjectPropertiesDTO>(ReadAttributeStringValueOrEmpty(ldapEntry, LDAPAttributesNames.DomSubjectProperties));
                // Without stored properties, all five local-security flags default to false.
                return subjectPropertiesDTO is null
                           ? new(profileName, useAuthServer, new(false, false, false, false, false))
                           : new(profileName, useAuthServer, subjectPropertiesDTO.LocalSecurity);
            }

            /// <summary>
            /// Produces the JSON stored in the subject-properties attribute, in the shape
            /// ReadSubjectProperties reads back.
            /// </summary>
            internal static string SerializeSubjectLocalSecurity(SubjectLocalSecurity localSecurity) {
                var dto = new SubjectPropertiesDTO(localSecurity);
                return JsonSerializer.Serialize(dto, JsonSerializerOptions);
            }

            private string ReadProfileName(LdapEntry ldapEntry) {
                return ReadAttributeStringValueOrEmpty(ldapEntry, LDAPAttributesNames.DomProfile);
            }

            private string ReadAuthServerAddress(LdapEntry ldapEntry) {
                return ReadAttributeStringValueOrEmpty(ldapEntry, LDAPAttributesNames.DomAuthServer);
            }

            /// <summary>
            /// A missing attribute is expected to show up as KeyNotFoundException from
            /// GetAttribute, and turns into an empty string.
            /// </summary>
            private static string ReadAttributeStringValueOrEmpty(LdapEntry ldapEntry, string attrName) {
                try {
                    return ldapEntry.GetAttribute(attrName).StringValue;
                } catch (KeyNotFoundException) {
                    return string.Empty;
                }
            }

            /// <summary>
            /// Gives every value of a multi-valued attribute, or an empty array when the attribute
            /// is missing.
            /// </summary>
            private static string[] ReadAttributeStringsArrayOrEmpty(LdapEntry ldapEntry, string attrName) {
                try {
                    var stringValueArray = ldapEntry.GetAttribute(attrName).StringValueArray;
                    // A single empty value is treated the same as no values, so callers never loop
                    // over one blank DN.
                    if (stringValueArray.Length == 1 && string.IsNullOrEmpty(stringValueArray[0])) {
                        return Array.Empty<string>();
                    }
                    return stringValueArray;
                } catch (KeyNotFoundException) {
                    return Array.Empty<string>();
                }
            }

            public string[] ReadRoleIdentityAttributes => new[] { LDAPAttributesNames.AccountName, LDAPAttributesNames.ObjectGuid};

            /// <summary>
            /// Unlike ReadGroupDescription, this throws if the account name or objectGuid attribute
            /// is missing. Callers therefore request ReadRoleIdentityAttributes so both are
            /// present.
            /// </summary>
            public RoleIdentity ReadRoleIdentity(LdapEntry ldapEntry) {
                var name = ldapEntry.GetAttribute(LDAPAttributesNames.AccountName).StringValue;
                return new RoleIdentity(new(ReadGuid(ldapEntry.GetAttribute(LDAPAttributesNames.ObjectGuid))), name);
            }

            /// <summary>
            /// Includes memberOf because ReadRoleDescription resolves the role's parent groups.
            /// </summary>
            public string[] ReadRoleDescriptionAttributes => new[] { LDAPAttributesNames.AccountName, LDAPAttributesNames.ObjectGuid, LDAPAttributesNames.MemberOf, LDAPAttributesNames.DomProfile, LDAPAttributesNames.DomUseAuthServer, LDAPAttributesNames.DomSubjectProperties};

            /// <summary>
            /// For each DN in memberOf, this makes one extra Read on the passed connection to get
            /// the parent's name and GUID. A role in three groups therefore costs three more round
            /// trips. Only one level of parents is resolved.
            /// </summary>
            public RoleDescription ReadRoleDescription(LdapEntry ldapEntry, LdapConnection ldapConnection) {
                var identity = ReadRoleIdentity(ldapEntry);
                var subjectProperties = ReadSubjectProperties(ldapEntry);
                var members = ReadAttributeStringsArrayOrEmpty(ldapEntry, LDAPAttributesNames.MemberOf);
                var roles = new List<RoleIdentity>(members.Length);
                foreach (var member in members) {
                    // This runs on the same connection as the search that produced ldapEntry, and
                    // an error here ends the mapping of this entry.
                    var memberEntry = ldapConnection.Read(member, ReadRoleIdentityAttributes);
                    var roleIdentity = ReadRoleIdentity(memberEntry);
                    roles.Add(roleIdentity);
                }
                return new RoleDescription(identity, subjectProperties, roles);
            }

            /// <summary>
            /// Adds member to the description attributes, so ReadRoleFullInfo can list the role's
            /// direct members.
            /// </summary>
            public string[] ReadRoleFullInfoAttributes => new[] { LDAPAttributesNames.AccountName, LDAPAttributesNames.ObjectGuid, LDAPAttributesNames.MemberOf, LDAPAttributesNames.Member, LDAPAttributesNames.DomProfile, LDAPAttributesNames.DomUseAuthServer, LDAPAttributesNames.DomSubjectProperties };

            /// <summary>
            /// Reads the role description first, then sorts each direct member into nested roles or
            /// enabled users. Each member costs one extra Read.
            /// </summary>
            public RoleGraphEntry ReadRoleFullInfo(LdapEntry ldapEntry, LdapConnection ldapConnection, string domainName) {
                var readRoleDescription = ReadRoleDescription(ldapEntry, ldapConnection);
                var members = ReadAttributeStringsArrayOrEmpty(ldapEntry, LDAPAttributesNames.Member);
                var roles = new List<RoleIdentity>(members.Length);
                var users = new List<UserIdentity>(members.Length);
                foreach (var member in members) {
                    // Fetches just enough to classify the member: class, account control and
                    // identity.
                    var memberEntry = ldapConnection.Read(member, new[] { LDAPAttributesNames.ObjectClass, LDAPAttributesNames.UserAccountControl, LDAPAttributesNames.ObjectGuid, LDAPAttributesNames.AccountName });
                    // Members whose objectClass includes "group" are treated as nested roles, and
                    // everything else is treated as a user.
                    if (ReadEntryIsRole(memberEntry)) {
                        var roleIdentity = ReadRoleIdentity(memberEntry);
                        roles.Add(roleIdentity);
                    } else {
                        // Disabled users are left out of the result entirely, and so are users
                        // whose account-control attribute is missing.
                        if (ReadUserIsDisabled(memberEntry)) {
                            continue;
                        }
                        var userIdentity = ReadUserIdentity(memberEntry, domainName);
                        users.Add(userIdentity);
                    }
                }
                return new RoleGraphEntry(readRoleDescription, users, roles);
            }

            public string[] ReadUserRolesAttributes => new[] { LDAPAttributesNames.MemberOf };

            /// <summary>
            /// Resolves every group in the entry's memberOf into a full RoleDescription. Each of
            /// those runs ReadRoleDescription, which reads that role's own parents, so the cost is
            /// one Read per role plus one per parent of each role.
            /// </summary>
            public IReadOnlyList<RoleDescription> ReadUserRoles(LdapEntry ldapEntry, LdapConnection ldapConnection) {
                var members = ReadAttributeStringsArrayOrEmpty(ldapEntry, LDAPAttributesNames.MemberOf);
                var roles = new List<RoleDescription>(members.Length);
                foreach (var member in members) {
                    var memberEntry = ldapConnection.Read(member, ReadRoleDescriptionAttributes);
                    var role = ReadRoleDescription(memberEntry, ldapConnection);
                    roles.Add(role);
                }
                return roles;
            }

            private bool ReadEntryIsRole(LdapEntry memberEntry) {
                var objectClass = memberEntry.GetAttribute(LDAPAttributesNames.ObjectClass);
                // An exact, case-sensitive match against the class values.
                return objectClass.StringValueArray.Contains("group");
            }

            /// <summary>
            /// Tests bit 0x2 of the account-control value. A missing attribute counts as disabled,
            /// while a value that does not parse as an int counts as enabled.
            /// </summary>
            private bool ReadUserIsDisabled(LdapEntry ldapEntry) {
                try {
                    var lastAttrValue = ldapEntry.GetAttribute(LDAPAttributesNames.UserAccountControl);
                    var isLastAttrValueParsed = int.TryParse(lastAttrValue.StringValue, out var lastAttrValueParsed);
                    // For example, "514" parses to 514 and 514 & 2 = 2, so the user is disabled;
                    // "512" gives 512 & 2 = 0, so the user is enabled.
                    return isLastAttrValueParsed && (lastAttrValueParsed & 0x2) != 0;
                } catch (KeyNotFoundException) {
                    return true;
                }
            }

            public string[] ReadUserIdentityAttributes => new[] { LDAPAttributesNames.AccountName, LDAPAttributesNames.ObjectGuid };

            /// <summary>
            /// The user name pairs the configured domain with the entry's account name. Both the
            /// account name and objectGuid must be present or this throws.
            /// </summary>
            public UserIdentity ReadUserIdentity(LdapEntry ldapEntry, string domainName) {
                var userName = ldapEntry.GetAttribute(LDAPAttributesNames.AccountName).StringValue;
                return new UserIdentity(new(ReadGuid(ldapEntry.GetAttribute(LDAPAttributesNames.ObjectGuid))), new(domainName, userName));
            }

            public string[] ReadUserDescriptionAttributes => new[] {
                                                                       LDAPAttributesNames.AccountName,
                                                                       LDAPAttributesNames.ObjectGuid,
                                                                       LDAPAttributesNames.DomProfile,
                                                                       LDAPAttributesNames.DomUseAuthServer,
                                                                       LDAPAttributesNames.DomSubjectProperties
                                                                   };

            /// <summary>
            /// Combines identity and subject properties, so ReadUserDescriptionAttributes must list
            /// the attributes that both reads need.
            /// </summary>
            public UserDescription ReadUserDescription(LdapEntry ldapEntry, string domainName) {
                var identity = ReadUserIdentity(ldapEntry, domainName);
                var subjectProperties = ReadSubjectProperties(ldapEntry);
                return new(identity, subjectProperties);
            }

            /// <summary>
            /// Each permissions read needs the role's GUID and account name for the RoleIdentity,
            /// plus that server kind's permissions attribute.
            /// </summary>
            public string[] ReadRolePermissionsForVideoServersAttributes =>
                new[] {
                          LDAPAttributesNames.ObjectGuid,
                          LDAPAttributesNames.AccountName,
                          LDAPAttributesNames.VideoServersPermissions
                      };

            public RolePermissionsDTO<VideoServerPermissionsDTO> ReadRolePermissionsForVideoServers(LdapEntry ldapEntry) {
                return ReadRolePermissions<VideoServerPermissionsDTO>(ldapEntry, LDAPAttributesNames.VideoServersPermissions, (roleIdentity, serversPermissions) => new (roleIdentity, serversPermissions));
            }

            public string[] ReadRolePermissionsForAnalyticsServersAttributes =>
                new[] {
                          LDAPAttributesNames.ObjectGuid,
                          LDAPAttributesNames.AccountName,
                          LDAPAttributesNames.AnalyticsServersPermissions
                      };

            public RolePermissionsDTO<AnalyticsServerPermissionsDTO> ReadRolePermissionsForAnalyticsServers(LdapEntry ldapEntry) {
                return ReadRolePermissions<AnalyticsServerPermissionsDTO>(ldapEntry, LDAPAttributesNames.AnalyticsServersPermissions, (roleIdentity, serversPermissions) => new (roleIdentity, serversPermissions));
            }

            public string[] ReadRolePermissionsForNvrServersAttributes =>
                new[] {
                          LDAPAttributesNames.ObjectGuid,
                          LDAPAttributesNames.AccountName,
                          LDAPAttributesNames.NvrServersPermissions
                      };

            public RolePermissionsDTO<NvrServerPermissionsDTO> ReadRolePermissionsForNvrServers(LdapEntry ldapEntry) {
                return ReadRolePermissions<NvrServerPermissionsDTO>(ldapEntry, LDAPAttributesNames.NvrServersPermissions, (roleIdentity, serversPermissions) => new (roleIdentity, serversPermissions));
            }

            /// <summary>
            /// Builds the role identity, then deserializes each value of the multi-valued
            /// permissions attribute as one JSON DTO. A missing attribute gives an empty list, not
            /// an error.
            /// </summary>
            private RolePermissionsDTO<TServerPermissionsDTO> ReadRolePermissions<TServerPermissionsDTO>(LdapEntry ldapEntry, string attrName, Func<RoleIdentity, IReadOnlyList<TServerPermissionsDTO>, RolePermissionsDTO<TServerPermissionsDTO>> createResult) where TServerPermissionsDTO : IServerPermissionsDTO {
                var objectGuid = ReadGuid(ldapEntry.GetAttribute(LDAPAttributesNames.ObjectGuid));
                var name = ldapEntry.GetAttribute(LDAPAttributesNames.AccountName).StringValue;
                var roleIdentity = new RoleIdentity(new(objectGuid), name);
                string[] stringValues;
                try {
                    stringValues = ldapEntry.GetAttribute(attrName).StringValueArray;
                } catch (KeyNotFoundException) {
                    return createResult(roleIdentity, Array.Empty<TServerPermissionsDTO>());
                }
                // Values that are empty or are not valid JSON for the DTO type are dropped, so one
                // bad value does not hide the others. For example, three values with one malformed
                // give a list of two.
                var serversItems = stringValues
                    .Select(DeserializeOrDefault<TServerPermissionsDTO>)
                    .Where(item => item is not null)
                    .Cast<TServerPermissionsDTO>()
                    .ToList();
                return createResult(roleIdentity, serversItems);
            }

            /// <summary>
            /// Returns default for null or empty input and for any deserialization error, so
            /// callers must handle null.
            /// </summary>
            private static T? DeserializeOrDefault<T>(string? s) {
                if (string.IsNullOrEmpty(s)) {
                    return default;
                }
                try {
                    return JsonSerializer.Deserialize<T>(s, JsonSerializerOptions);
                } catch (Exception) {
                    return default;
                }
            }

            /// <summary>
            /// Each DTO becomes one attribute value. TryModifyPermissions stores the resulting
            /// strings as a multi-valued attribute.
            /// </summary>
            [return: NotNullIfNotNull(nameof(permissions))]
            internal static string? SerializePermissions<TServerPermissionsDTO>(TServerPermissionsDTO? permissions) where TServerPermissionsDTO : IServerPermissionsDTO {
                return JsonSerializer.Serialize(permissions, JsonSerializerOptions);
            }

            /// <summary>
            /// Attributes used to tell users from groups and to name them in the tree built by
            /// GetUsersByNameAsync.
            /// </summary>
            public string[] ReadUserOrGroupAttributes => new[] { LDAPAttributesNames.ObjectGuid, LDAPAttributesNames.AccountName, LDAPAttributesNames.GroupName, LDAPAttributesNames.ObjectClass, LDAPAttributesNames.ObjectCategory };

            /// <summary>
            /// Builds either a User or a Group from one entry of the DN-filtered tree search.
            /// </summary>
            public Entity ReadUserOrGroup(LdapEntry ldapEntry, string domainName) {
                var guid = ReadGuid(ldapEntry.GetAttribute(LDAPAttributesNames.ObjectGuid));

                // The profile is optional and falls back to an empty string in both result types.
                string? profileName = null;
                try {
                    profileName = ldapEntry.GetAttribute(LDAPAttributesNames.DomProfile).StringValue;
                } catch (KeyNotFoundException) {
                    // ignored
                }

                // Users carry an account name; entries without one, such as OUs, fall back to the
                // group-name attribute, which must then exist.
                string name;
                try {
                    name = ldapEntry.GetAttribute(LDAPAttributesNames.AccountName).StringValue;
                } catch (KeyNotFoundException) {
                    name = ldapEntry.GetAttribute(LDAPAttributesNames.GroupName).StringValue;
                }

                var dn = ldapEntry.Dn;
                var objectClass = ldapEntry.GetAttribute(LDAPAttributesNames.ObjectClass).StringValueArray;
                // Lowercased so the "person" test below ignores case. The objectClass test, in
                // contrast, is an exact match.
                var objectCategory = ldapEntry.GetAttribute(LDAPAttributesNames.ObjectCategory).StringValue.ToLower();

                // An entry is a user only when both class and category agree. Organizational units
                // and containers fall through to Group.
                var isUser = objectClass.Contains("user") && objectCategory.Contains("person");

                return isUser
                           ? new User(new(new(guid), new(domainName, name)), profileName ?? string.Empty, dn)
                           : new Group(new(guid), name, profileName ?? string.Empty, dn);
            }
        }

        /// <summary>
        /// Lists one level of the tree: the enabled users and the OU or container children directly
        /// under the given group, or under the root DN when groupId is null.
        /// </summary>
        public Task<UserTreeNode> TryGetUsersAsync(string filterString, UserGroupId? groupId, IUserGroupOperationReporter reporter, CancellationToken cancellationToken) {
            // The account-name substring clause is added only when filterString is non-empty. Its
            // text is escaped so that *, ( and ) in user input are matched literally.
            var userFilter = CreateFiltersBuilder().BuildActiveUserFilter();
            if (!string.IsNullOrEmpty(filterString)) {
                userFilter.And(LDAPAttributesNames.AccountName, OperatorLdap.ContainsSubstring, MaskIllegalSymbols(filterString));
            }

            // Tree groups are organizational units and containers, not the group-class objects
            // that serve as roles.
            var groupFilter = CreateFiltersBuilder().BuildGroupFilter();

            // The lookups run inside this local function so that RequestWithExceptionsHandling can
            // wrap the whole sequence.
            async Task<UserTreeNode> TryGetUsersAsync() {
                // With no group id, a synthetic description with Guid.Empty and the root DN stands
                // for the top of the directory.
                var group = groupId is not null 
                               ? await GetGroupByIdAsync(groupId.Value, reporter, cancellationToken)
                               : new InternalGroupDescription(new (Guid.Empty), RootDistinguishedName, string.Empty);
                // An unknown group id gives a node that keeps the requested id but has an empty
                // name and no children. GetGroupByIdAsync has already reported UserGroupNotFound.
                if (group == null) {
                    return new(new(groupId!.Value, string.Empty), Array.Empty<UserDescription>(), Array.Empty<UserGroupDescription>());
                }
                // The one-level scope returns only direct children of the group's DN, not users in
                // nested OUs.
                var users = await EnumerateEntries(group.DistinguishedName, userFilter, CreateReader().ReadUserDescriptionAttributes, ldapEntry => CreateReader().ReadUserDescription(ldapEntry, DomainName), LdapConnection.ScopeOne, reporter, cancellationToken).ToListAsync(cancellationToken);
                var groups = await EnumerateEntries(group.DistinguishedName, groupFilter, CreateReader().ReadGroupDescriptionAttributes, CreateReader().ReadGroupDescription, LdapConnection.ScopeOne, reporter, cancellationToken).ToListAsync(cancellationToken);
                // The root listing has a null node, while a group listing echoes the group's id
                // and name.
                return new(groupId is null ? null : new(group.Id, group.Name), users, groups.Select(g => new UserGroupDescription(g.Id, g.Name)).ToList());
            }

            // The fallback is null, so after a handled failure callers get null despite the
            // non-nullable return type.
            return RequestWithExceptionsHandling<UserTreeNode>(TryGetUsersAsync, () => null!, reporter, cancellationToken);
        }

        /// <summary>
        /// Finds any object whose objectGuid matches, without a class clause, anywhere under the
        /// root. It reports UserGroupNotFound and returns null on a miss.
        /// </summary>
        private async Task<InternalGroupDescription?> GetGroupByIdAsync(UserGroupId groupId, IUserGroupOperationReporter reporter, CancellationToken cancellationToken) {
            var objectGuidFilter = StringHelper.BuildFilterOctetString(groupId.ToByteArray());
            var filter = new LdapAndFilter().And(LDAPAttributesNames.ObjectGuid, OperatorLdap.Equal, objectGuidFilter);
            var result = await EnumerateEntries(RootDistinguishedName, filter, CreateReader().ReadGroupDescriptionAttributes, CreateReader().ReadGroupDescription, LdapConnection.ScopeSub, reporter, cancellationToken).FirstOrDefaultAsync(cancellationToken);
            if (result == null) {
                reporter.UserGroupNotFound();
                return null;
            }
            return result;
        }

        internal async Task<UserGroupId?> GetGroupIdByNameAsync(string groupName, IUserGroupOperationReporter reporter, CancellationToken cancellationToken) {
            // Matches the group-name attribute exactly, after escaping. If several objects share
            // the name, the first one the search yields wins.
            var filter = new LdapAndFilter().And(LDAPAttributesNames.GroupName, OperatorLdap.Equal, MaskIllegalSymbols(groupName));
            var readGroupDescription = await EnumerateEntries(RootDistinguishedName, filter, CreateReader().ReadGroupDescriptionAttributes, CreateReader().ReadGroupDescription, LdapConnection.ScopeSub, reporter, cancellationToken).FirstOrDefaultAsync(cancellationToken);
            if (readGroupDescription == null) {
                reporter.UserGroupNotFound();
                return default;
            }
            return readGroupDescription.Id;
        }

        /// <summary>
        /// Escapes the filter metacharacters as backslash plus two hex digits. For example, "a*(b"
        /// becomes "a\2a\28b", so the text is matched literally rather than as a wildcard or group.
        /// </summary>
        private static String MaskIllegalSymbols(string s) {
            return s.Aggregate(new StringBuilder(), (builder, @char) =>
            {
                return @char switch {
                    '*' => builder.Append(@"\2a"),
                    '(' => builder.Append(@"\28"),
                    ')' => builder.Append(@"\29"),
                    '\\' => builder.Append(@"\5c"),
                    _ => builder.Append(@char)
                };
            }).ToString();
        }

        /// <summary>
        /// Looks up an enabled user by exact account name. The domain part of the name is checked
        /// first, so a name from another domain is reported as not found without searching.
        /// </summary>
        public async Task<UserDescription?> TryGetUserByNameAsync(UserName userName, IUserOperationReporter reporter, CancellationToken cancellationToken) {
            if (!CheckDomain(userName.Domain)) {
                reporter.UserNotFound();
                return null;
            }
            
            var filter = CreateFiltersBuilder()
                        .BuildActiveUserFilter()
                        .And(LDAPAttributesNames.AccountName, OperatorLdap.Equal, MaskIllegalSymbols(userName.Name));

            var result = await EnumerateEntries(RootDistinguishedName, filter, CreateReader().ReadUserDescriptionAttributes, ldapEntry => CreateReader().ReadUserDescription(ldapEntry, DomainName),
                LdapConnection.ScopeSub, reporter, cancellationToken).FirstOrDefaultAsync(cancellationToken);
            if (result == null) {
                reporter.UserNotFound();
            }
            
            return result;
        }

        /// <summary>
        /// Includes disabled accounts, and reads only the identity attributes.
        /// </summary>
        public async Task<UserIdentity?> TryGetUserIdentityById(UserId userId, IUserOperationReporter reporter, CancellationToken cancellationToken) {
            var objectGuidFilter = StringHelper.BuildFilterOctetString(userId.ToByteArray());
            var filter = CreateFiltersBuilder()
                        .BuildActiveAndInactiveUserFilter()
                        .And(LDAPAttributesNames.ObjectGuid, OperatorLdap.Equal, objectGuidFilter);
            var result = await EnumerateEntries(RootDistinguishedName, filter, CreateReader().ReadUserIdentityAttributes, ldapEntry => CreateReader().ReadUserIdentity(ldapEntry, DomainName),
                LdapConnection.ScopeSub, reporter,cancellationToken).FirstOrDefaultAsync(cancellationToken);
            if (result == null) {
                reporter.UserNotFound();
            }

            return result;
        }

        /// <summary>
        /// Disabled accounts are included unless onlyActive is true.
        /// </summary>
        public async Task<UserDescription?> TryGetUserByIdAsync(UserId userId, IUserOperationReporter reporter, CancellationToken cancellationToken, bool onlyActive = false) {
            var objectGuidFilter = StringHelper.BuildFilterOctetString(userId.ToByteArray());
            var filter = (onlyActive ? CreateFiltersBuilder().BuildActiveUserFilter() 
                              : CreateFiltersBuilder().BuildActiveAndInactiveUserFilter())
                        .And(LDAPAttributesNames.ObjectGuid, OperatorLdap.Equal, objectGuidFilter);
            var result = await EnumerateEntries(RootDistinguishedName, filter, CreateReader().ReadUserDescriptionAttributes, ldapEntry => CreateReader().ReadUserDescription(ldapEntry, DomainName),
                LdapConnection.ScopeSub, reporter, cancellationToken).FirstOrDefaultAsync(cancellationToken);
            if (result == null) {
                reporter.UserNotFound();
            }

            return result;
        }

        /// <summary>
        /// Passes when either side is empty, and otherwise compares the two domains
        /// case-insensitively. For example, "corp" against a configured "CORP" passes.
        /// </summary>
        private bool CheckDomain(string domain) {
            return string.IsNullOrEmpty(domain) 
                || string.IsNullOrEmpty(DomainName)
                || domain.ToUpperInvariant() == Configuration.Domain.ToUpperInvariant();
        }

        /// <summary>
        /// Runs a synchronous subtree search and takes the first DN, skipping referrals. Any search
        /// exception propagates to the caller's handler.
        /// </summary>
        private string? GetDistinguishedName(LdapFilter filter) {
            var searchResults = LdapConnection.Search(RootDistinguishedName, LdapConnection.ScopeSub, filter.ToString(), new[] { LDAPAttributesNames.DistinguishedName }, false);
            return SafeEnumerable(searchResults).Select(entry => entry.Dn).FirstOrDefault();
        }

        /// <summary>
        /// These three overloads choose the permissions attribute by the element type of the list.
        /// </summary>
        public bool TryModifyPermissions(Guid objectId, IReadOnlyList<VideoServerPermissionsDTO> serverPermissions, IRepositoryReporter reporter, CancellationToken cancellationToken) {
            return TryModifyPermissions(objectId, serverPermissions, LDAPAttributesNames.VideoServersPermissions, reporter, cancellationToken);
        }

        public bool TryModifyPermissions(Guid objectId, IReadOnlyList<AnalyticsServerPermissionsDTO> serverPermissions, IRepositoryReporter reporter, CancellationToken cancellationToken) {
            return TryModifyPermissions(objectId, serverPermissions, LDAPAttributesNames.AnalyticsServersPermissions, reporter, cancellationToken);
        }

        public bool TryModifyPermissions(Guid objectId, IReadOnlyList<NvrServerPermissionsDTO> serverPermissions, IRepositoryReporter reporter, CancellationToken cancellationToken) {
            return TryModifyPermissions(objectId, serverPermissions, LDAPAttributesNames.NvrServersPermissions, reporter, cancellationToken);
        }

        /// <summary>
        /// Writes the whole permission list for one server kind onto the object with the given
        /// GUID. An empty list deletes the attribute, and any other list replaces all of its
        /// values.
        /// </summary>
        private bool TryModifyPermissions<TPermissionsDTO>(Guid objectId, IReadOnlyList<TPermissionsDTO> serverPermissions, string attrName, IRepositoryReporter reporter, CancellationToken cancellationToken) where TPermissionsDTO : IServerPermissionsDTO {
            // One JSON string per DTO, in list order, giving one attribute value each.
            var permissions = serverPermissions.Select(AttributesReader.SerializePermissions).ToArray();
            var objectGuidFilter = StringHelper.BuildFilterOctetString(objectId.ToByteArray());
            var ldapFilter = new LdapAndFilter().And(LDAPAttributesNames.ObjectGuid, OperatorLdap.Equal, objectGuidFilter);
            // For example, an empty list gives a Delete of the attribute, while two DTOs give a
            // Replace with two JSON values.
            var isDeleteOperation = permissions.Length == 0;
            var attribute = isDeleteOperation ? new(attrName) : new LdapAttribute(attrName, permissions);
            var modification = new LdapModification(isDeleteOperation ? LdapModification.Delete : LdapModification.Replace, attribute);
            // Returns false when no object has the GUID. When the request fails and is handled,
            // the result is true for a delete and false for a replace.
            return RequestWithExceptionsHandling(() => {
                        var distinguishedName = GetDistinguishedName(ldapFilter);
                        if (distinguishedName == null) {
                            return false;
                        }
                        LdapConnection.Modify(distinguishedName, modification);
                        return true;
                    },
                    () => isDeleteOperation,
                    reporter, cancellationToken);
        }

        /// <summary>
        /// Setting an empty profile name deletes the profile attribute.
        /// </summary>
        public bool TryModifyObjectProfile(Guid objectId, string profileName, IRepositoryReporter reporter, CancellationToken cancellationToken) {
            return TryModifyObject(objectId, LDAPAttributesNames.DomProfile, profileName, reporter, cancellationToken);
        }

        /// <summary>
        /// Stores "true" to enable. Disabling passes an empty string, which deletes the attribute,
        /// and ReadSubjectProperties reads a missing attribute as false.
        /// </summary>
        public bool TryModifyObjectUseAuthServer(Guid objectId, bool useAuthServer, IRepositoryReporter reporter, CancellationToken cancellationToken) {
            return TryModifyObject(objectId, LDAPAttributesNames.DomUseAuthServer, useAuthServer ? "true" : "", reporter, cancellationToken);
        }

        /// <summary>
        /// Stores the settings as JSON in the subject-properties attribute, replacing any previous
        /// value.
        /// </summary>
        public bool TryModifyObjectLocalSecurity(Guid objectId, SubjectLocalSecurity localSecurity, IRepositoryReporter reporter, CancellationToken cancellationToken) {
            return TryModifyObject(objectId, LDAPAttributesNames.DomSubjectProperties, AttributesReader.SerializeSubjectLocalSecurity(localSecurity), reporter, cancellationToken);
        }

        /// <summary>
        /// Single-value version of TryModifyPermissions: it finds the DN by GUID, then replaces the
        /// attribute or, for a null or empty value, deletes it. It has the same result rules on a
        /// missing object or a handled failure.
        /// </summary>
        private bool TryModifyObject(Guid objectId, string attrName, string attrValue, IRepositoryReporter reporter, CancellationToken cancellationToken) {
            var objectGuidFilter = StringHelper.BuildFilterOctetString(objectId.ToByteArray());
            var ldapFilter = new LdapAndFilter().And(LDAPAttributesNames.ObjectGuid, OperatorLdap.Equal, objectGuidFilter);
            var isDeleteOperation = string.IsNullOrEmpty(attrValue);
            var attribute = isDeleteOperation ? new(attrName) : new LdapAttribute(attrName, attrValue);
            var modification = new LdapModification(isDeleteOperation ? LdapModification.Delete : LdapModification.Replace, attribute);
            return RequestWithExceptionsHandling(() => {
                    var distinguishedName = GetDistinguishedName(ldapFilter);
                    if (distinguishedName == null) {
                        return false;
                    }
                    LdapConnection.Modify(distinguishedName, modification);
                    return true;
                },
                () => isDeleteOperation,
                reporter, cancellationToken);
        }

        /// <summary>
        /// Lists every group-class role, narrowed by a substring of the account name when one is
        /// given. Each result costs extra reads for its parent roles.
        /// </summary>
        public async Task<IReadOnlyList<RoleDescription>> GetRolesAsync(string filterString, IRolesOperationReporter reporter, CancellationToken cancellationToken) {
            var filter = CreateFiltersBuilder().BuildRolesFilter();
            if (!string.IsNullOrEmpty(filterString)) {
                filter.And(LDAPAttributesNames.AccountName, OperatorLdap.ContainsSubstring, MaskIllegalSymbols(filterString));
            }
            var res = await EnumerateEntries(RootDistinguishedName, filter, CreateReader().ReadRoleDescriptionAttributes, ldapEntry => CreateReader().ReadRoleDescription(ldapEntry, LdapConnection),
                LdapConnection.ScopeSub, reporter, cancellationToken).ToListAsync(cancellationToken);
            return res;
        }

        /// <summary>
        /// Finds one role by GUID with its parent roles resolved, and reports RoleNotFound when it
        /// is absent.
        /// </summary>
        public async Task<RoleDescription?> GetRoleByIdAsync(RoleId roleId, IRoleOperationReporter reporter, CancellationToken cancellationToken) {
            var objectGuidFilter = StringHelper.BuildFilterOctetString(roleId.ToByteArray());
            var filter = CreateFiltersBuilder()
                        .BuildRolesFilter()
                        .And(LDAPAttributesNames.ObjectGuid, OperatorLdap.Equal, objectGuidFilter);
            var result = await EnumerateEntries(RootDistinguishedName, filter, CreateReader().ReadRoleDescriptionAttributes, ldapEntry => CreateReader().ReadRoleDescription(ldapEntry, LdapConnection),
                LdapConnection.ScopeSub, reporter, cancellationToken).FirstOrDefaultAsync(cancellationToken);
            if (result == null) {
                reporter.RoleNotFound();
            }

            return result;
        }

        /// <summary>
        /// Same lookup as GetRoleByIdAsync, but also resolves the role's direct member roles and
        /// enabled member users.
        /// </summary>
        public async Task<RoleGraphEntry?> GetRoleFullInfoAsync(RoleId roleId, IRoleOperationReporter reporter, CancellationToken cancellationToken) {
            var objectGuidFilter = StringHelper.BuildFilterOctetString(roleId.ToByteArray());
            var filter = CreateFiltersBuilder()
                        .BuildRolesFilter()
                        .And(LDAPAttributesNames.ObjectGuid, OperatorLdap.Equal, objectGuidFilter);
            var result = await EnumerateEntries(RootDistinguishedName, filter, CreateReader().ReadRoleFullInfoAttributes, ldapEntry => CreateReader().ReadRoleFullInfo(ldapEntry, LdapConnection, DomainName),
                LdapConnection.ScopeSub, reporter, cancellationToken).FirstOrDefaultAsync(cancellationToken);
            if (result is null) {
                reporter.RoleNotFound();
            }

            return result;
        }

        /// <summary>
        /// Returns the roles listed in the user's memberOf, each with its own parents resolved. It
        /// is null when no user has the GUID, and an empty list when the user has no groups.
        /// </summary>
        public async Task<IReadOnlyList<RoleDescription>?> TryGetDirectRolesForUserAsync(UserId userId, IUserOperationReporter reporter, CancellationToken cancellationToken) {
            var objectGuidFilter = StringHelper.BuildFilterOctetString(userId.ToByteArray());
            var filter = CreateFiltersBuilder()
                        .BuildActiveAndInactiveUserFilter()
                        .And(LDAPAttributesNames.ObjectGuid, OperatorLdap.Equal, objectGuidFilter);
            var result = await EnumerateEntries(RootDistinguishedName, filter, CreateReader().ReadUserRolesAttributes, ldapEntry => CreateReader().ReadUserRoles(ldapEntry, LdapConnection),
                LdapConnection.ScopeSub, reporter, cancellationToken).FirstOrDefaultAsync(cancellationToken);
            if (result is null) {
                reporter.UserNotFound();
            }

            return result;
        }

        /// <summary>
        /// Removes one video server from every role's permission list and returns the ids of the
        /// roles written. Only roles whose stored permission text contains the server id as a
        /// substring are fetched.
        /// </summary>
        public async Task<IReadOnlyList<RoleId>> RemoveServerForAllRoles(VideoServerId serverId, IRepositoryReporter reporter, CancellationToken cancellationToken) {
            var filter = CreateFiltersBuilder()
                        .BuildRolesFilter()
                        .And(LDAPAttributesNames.VideoServersPermissions, OperatorLdap.ContainsSubstring, $"{serverId}");
            var changedRolesIds = new List<RoleId>();
            // Each role id travels with its DTO so that the loop can write back to the same object
            // by GUID.
            await foreach (var (roleId, rolePermissionsDTO) in EnumerateEntries(RootDistinguishedName, filter, CreateReader().ReadRolePermissionsForVideoServersAttributes,
                               ldapEntry => {
                                   var roleDTO = CreateReader().ReadRolePermissionsForVideoServers(ldapEntry);
                                   return (roleDTO.RoleIdentity.Id, roleDTO);
                               }, 2,
                               reporter, cancellationToken)) {
                // Keeps every entry whose Id differs from the server. If nothing else is left,
                // TryModifyPermissions deletes the attribute.
                var item2 = rolePermissionsDTO.ServerPermissions.Where(p => p.Id != serverId).ToList();
                // The list is written back for each fetched role, and the role is counted whenever
                // the write returns true.
                if (TryModifyPermissions(roleId.InternalId, item2, reporter, cancellationToken)) {
                    changedRolesIds.Add(roleId);
                }
            }

            return changedRolesIds;
        }

        /// <summary>
        /// Analytics-server version of the same removal, working on the analytics permissions
        /// attribute.
        /// </summary>
        public async Task<IReadOnlyList<RoleId>> RemoveServerForAllRoles(AnalyticsServerId serverId, IRepositoryReporter reporter, CancellationToken cancellationToken) {
            var filter = CreateFiltersBuilder()
                        .BuildRolesFilter()
                        .And(LDAPAttributesNames.AnalyticsServersPermissions, OperatorLdap.ContainsSubstring, $"{serverId}");
            var changedRolesIds = new List<RoleId>();
            await foreach (var (roleId, rolePermissionsDTO) in EnumerateEntries(RootDistinguishedName, filter, CreateReader().ReadRolePermissionsForAnalyticsServersAttributes,
                               ldapEntry => {
                                   var roleDTO = CreateReader().ReadRolePermissionsForAnalyticsServers(ldapEntry);
                                   return (roleDTO.RoleIdentity.Id, roleDTO);
                               }, 2,
                               reporter, cancellationToken)) {
                var item2 = rolePermissionsDTO.ServerPermissions.Where(p => p.Id != serverId).ToList();
                if (TryModifyPermissions(roleId.InternalId, item2, reporter, cancellationToken)) {
                    changedRolesIds.Add(roleId);
                }
            }

            return changedRolesIds;
        }
        
        /// <summary>
        /// NVR-server version of the same removal, working on the NVR permissions attribute.
        /// </summary>
        public async Task<IReadOnlyList<RoleId>> RemoveServerForAllRoles(NvrServerId serverId, IRepositoryReporter reporter, CancellationToken cancellationToken) {
            var filter = CreateFiltersBuilder()
                        .BuildRolesFilter()
                        .And(LDAPAttributesNames.NvrServersPermissions, OperatorLdap.ContainsSubstring, $"{serverId}");
            var changedRolesIds = new List<RoleId>();
            await foreach (var (roleId, rolePermissionsDTO) in EnumerateEntries(RootDistinguishedName, filter, CreateReader().ReadRolePermissionsForNvrServersAttributes,
                               ldapEntry => {
                                   var roleDTO = CreateReader().ReadRolePermissionsForNvrServers(ldapEntry);
                                   return (roleDTO.RoleIdentity.Id, roleDTO);
                               }, 2,
                               reporter, cancellationToken)) {
                var item2 = rolePermissionsDTO.ServerPermissions.Where(p => p.Id != serverId).ToList();
                if (TryModifyPermissions(roleId.InternalId, item2, reporter, cancellationToken)) {
                    changedRolesIds.Add(roleId);
                }
            }

            return changedRolesIds;
        }
        
        /// <summary>
        /// Runs the search and the mapping on a background task and hands results to the caller
        /// through an unbounded channel, so the caller can stop after the first item. The selector
        /// runs on that task and may issue further Reads on the shared connection.
        /// </summary>
        private IAsyncEnumerable<T> EnumerateEntries<T>(string @base, LdapFilter filter, string[] attrs, Func<LdapEntry, T> selector, int scope, IRepositoryReporter reporter, CancellationToken cancellationToken) {
            // An already cancelled token is reported and gives an empty sequence without starting
            // any search.
            if (cancellationToken.IsCancellationRequested) {
                reporter.OperationCanceled();
                return AsyncEnumerable.Empty<T>();
            }

            // Unbounded, so the producer never waits for a slow reader.
            var channel = System.Threading.Channels.Channel.CreateUnbounded<T>();
            TaskHelper.SafeRunTask(() => {
                // If the search itself fails, the handled fallback has no results, so the loop
                // below ends at once and the channel completes empty.
                var searchResults = RequestWithExceptionsHandling(() => LdapConnection.Search(@base, scope, filter.ToString(), attrs, false), () => EmptySearchResult.Instance, reporter, cancellationToken);
                // Cancellation is checked between entries; the entries already written stay
                // readable.
                while (searchResults.HasMore() && !cancellationToken.IsCancellationRequested) {
                    // Each entry is fetched and mapped in its own handled request, so an entry
                    // whose mapping throws is reported and skipped while the loop goes on.
                    _ = RequestWithExceptionsHandling(() => {
                        LdapEntry entry;
                        // Referral results are skipped without reporting.
                        try {
                            entry = searchResults.Next();
                        } catch (LdapReferralException) {
                            return 0;
                        }
                        var result = selector.Invoke(entry);
                        // TryWrite on an unbounded channel that is not completed accepts the item.
                        channel.Writer.TryWrite(result);
                        return 0;
                    }, () => 0, reporter, cancellationToken);
                }
                // Completing the writer ends ReadAllAsync for the consumer. This step runs after
                // the loop exits, whether it ended normally or on cancellation.
                channel.Writer.TryComplete();
            }, reporter.OperationCanceled, cancellationToken);
            // The token also ends the reader's enumeration.
            return channel.Reader.ReadAllAsync(cancellationToken);
        }

        /// <summary>
        /// Async twin of the synchronous RequestWithExceptionsHandling below, with the same retry
        /// and reporting rules.
        /// </summary>
        private async Task<T> RequestWithExceptionsHandling<T>(Func<Task<T>> request, Func<T> defaultValue, IRepositoryReporter reporter, CancellationToken cancellationToken) {
            // At most two attempts. Only a "Connection closed" error followed by a successful
            // CheckAndUpdateConnection leads to the second one.
            var repeats = 2;
            for (var @try = 0; @try < repeats; @try ++) {
                // A cancelled token is reported and gives the fallback before the request runs.
                if (cancellationToken.IsCancellationRequested) {
                    reporter.OperationCanceled();
                    return defaultValue();
                }
                try {
                    // Awaiting inside the try means faults raised by the returned task are caught
                    // by the clauses below.
                    return await request();
                } catch (Exception e) when (e.Message.StartsWith("Connection closed")) {
                    // After reconnecting, the loop tries once more. If that second attempt also
                    // closes and reconnecting succeeds again, the loop ends and the fallback is
                    // returned with nothing reported.
                    if (CheckAndUpdateConnection()) {
                        continue;
                    }
                    reporter.ConnectionClosed(e);
                    break;
                } catch (LdapException e) when (e.Message.StartsWith("Insufficient Access Rights")) {
                    // Access errors are matched by message text and are not retried.
                    reporter.InsufficientAccessRights(e);
                    break;
                } catch (OperationCanceledException) {
                    // Cancellation thrown from inside the request is reported like a pre-checked
                    // cancellation.
                    reporter.OperationCanceled();
                    break;
                } catch (Exception e) {
                    // Every other exception is reported once and ends the attempts.
                    reporter.UnknownError(e);
                    break;
                }
            }
            return defaultValue();
        }

        /// <summary>
        /// Runs request and returns its value. Handled failures give defaultValue() instead, after
        /// a reporter call for closed connections that could not be rebuilt, missing access rights,
        /// cancellation or any other error.
        /// </summary>
        private T RequestWithExceptionsHandling<T>(Func<T> request, Func<T> defaultValue, IRepositoryReporter reporter, CancellationToken cancellationToken) {
            // A "Connection closed" error with a successful reconnect is the only way to reach the
            // second attempt.
            const int repeats = 2;
            for (var @try = 0; @try < repeats; @try++) {
                if (cancellationToken.IsCancellationRequested) {
                    reporter.OperationCanceled();
                    return defaultValue();
                }
                try {
                    return request();
                } catch (Exception e) when (e.Message.StartsWith("Connection closed")) {
                    // The retry uses whatever LdapConnection the swap installed, because request
                    // reads the property again.
                    if (CheckAndUpdateConnection()) {
                        continue;
                    }
                    reporter.ConnectionClosed(e);
                    break;
                } catch (LdapException e) when (e.Message.StartsWith("Insufficient Access Rights")) {
                    // Not retried: a fresh connection would have the same rights.
                    reporter.InsufficientAccessRights(e);
                    break;
                } catch (OperationCanceledException) {
                    reporter.OperationCanceled();
                    break;
                } catch (Exception e) {
                    // Any other exception, including one from the selector in EnumerateEntries, is
                    // reported and ends the attempts.
                    reporter.UnknownError(e);
                    break;
                }
            }
            return defaultValue();
        }


        /// <summary>
        /// Builds a tree of the groups and enabled users whose names contain the filter text, plus
        /// every OU or container between each match and the root. The root is the given group, or
        /// the whole directory when rootGroupId is null.
        /// </summary>
        public Task<IEnumerable<TreeItem<Entity>>> GetUsersByNameAsync(string filter, UserGroupId? rootGroupId, IUserGroupOperationReporter reporter, CancellationToken cancellationToken) {
            // Escaped once here and reused inside the local function for both the group-name and
            // account-name clauses.
            var normalizedFilter = MaskIllegalSymbols(filter);
            async Task<IEnumerable<TreeItem<Entity>>> GenerateTreeAsync() {
                InternalGroupDescription? rootGroup;
                // An unknown root group id gives an empty tree, after UserGroupNotFound is
                // reported.
                if (rootGroupId.HasValue) {
                    rootGroup = await GetGroupByIdAsync(rootGroupId.Value, reporter, cancellationToken);
                    if (rootGroup is null) {
                        return Array.Empty<TreeItem<Entity>>();
                    }
                } else {
                    // No root id means the search starts at the root DN, with an empty-GUID
                    // description.
                    rootGroup = new(new(Guid.Empty), RootDistinguishedName, string.Empty);
                }
                // A synchronous search for just the DNs of the matches; its errors are handled by
                // the wrapper at the end of this method.
                var entities = GetDistinguishedNameList(CreateFiltersBuilder().BuildFilteredActiveUserOrGroupFilter(normalizedFilter), rootGroup.DistinguishedName);
                // Returning early here keeps GetTreeEntities from building a filter with no DNs.
                if (entities.Count == 0) {
                    return Array.Empty<TreeItem<Entity>>();
                }
                // Fetches the matches together with their ancestors, so each tree item has its
                // parent present.
                var treeObjects = await GetTreeEntities(rootGroup.DistinguishedName, entities, reporter, cancellationToken);
                // Items are linked to parents by cutting off the first RDN of their DN, ignoring
                // letter case. The root DN itself is the top of the tree and is not included as an
                // item.
                return TreeHelpers.GenerateTree<Entity, string>(treeObjects, o => o.DistinguishedName.ToLowerInvariant(), o => GetParentDn(o.DistinguishedName).ToLowerInvariant(), rootGroup.DistinguishedName.ToLowerInvariant());
            }

            // A handled failure gives an empty tree.
            return RequestWithExceptionsHandling(GenerateTreeAsync, Array.Empty<TreeItem<Entity>>, reporter, cancellationToken);
        }

        /// <summary>
        /// Expands each matched DN into itself and its ancestors below the root, removes
        /// duplicates, and fetches all of them in one OR-of-DN search. For example, two users in
        /// the same OU give three DNs.
        /// </summary>
        private async Task<List<Entity>> GetTreeEntities(string root, IEnumerable<string> entities, IRepositoryReporter reporter, CancellationToken cancellationToken) {
            var expandedEntities = new List<string>();
            foreach (var entity in entities) {
                expandedEntities.AddRange(GetAllParents(root, entity));
            }
            // Distinct compares the DN strings exactly, so the same DN written in different case
            // would be requested twice.
            return await EnumerateEntries(root, CreateFiltersBuilder().BuildGetEntityByDnFilter(expandedEntities.Distinct()), 
                CreateReader().ReadUserOrGroupAttributes, ldapEntry => CreateReader().ReadUserOrGroup(ldapEntry!, DomainName), LdapConnection.ScopeSub, reporter, cancellationToken).ToListAsync(cancellationToken);
        }

        /// <summary>
        /// Walks up from the entity by removing one RDN at a time until the root DN is reached,
        /// collecting the entity and every level between, but not the root. For
        /// "CN=u,OU=a,DC=x,DC=y" with root "DC=x,DC=y", this gives "CN=u,OU=a,DC=x,DC=y" and
        /// "OU=a,DC=x,DC=y". The entity must lie under the root with the same DN text, ignoring
        /// letter case, or the loop never meets it.
        /// </summary>
        private static IReadOnlyList<string> GetAllParents(string root, string entity) {
            var distinguishedName = entity;
            var entities = new List<string>();
            // The comparison ignores case, so a root DN typed in another case still stops the
            // walk.
            while (!string.Equals(distinguishedName, root, StringComparison.OrdinalIgnoreCase)) {
                entities.Add(distinguishedName);
                distinguishedName = GetParentDn(distinguishedName);
            }
            return entities;
        }

        /// <summary>
        /// Synchronous subtree search that returns only DNs. Referrals are skipped by
        /// SafeEnumerable.
        /// </summary>
        private List<string> GetDistinguishedNameList(LdapFilter filter, string @base) {
            var searchResults = LdapConnection.Search(@base, LdapConnection.ScopeSub, filter.ToString(), new[] { LDAPAttributesNames.DistinguishedName }, false);
            return SafeEnumerable(searchResults).Select(entry => entry.Dn).ToList();
        }

        /// <summary>
        /// Splits at the first comma only. For "CN=u,OU=a,DC=x" this gives "OU=a,DC=x". An escaped
        /// comma inside an RDN is skipped.
        /// </summary>
        private static string GetParentDn(string distinguishedName) {
            for (var i = 0; i < distinguishedName.Length; i++) {
                // A backslash escapes the next character, so that character is skipped and an
                // escaped comma does not split.
                if (distinguishedName[i] == '\\') {
                    i++;
                    continue;
                }
                if (distinguishedName[i] == ',') {
                    return distinguishedName.Substring(i + 1);
                }
            }
            // With no unescaped comma the input comes back unchanged, so "DC=y" gives "DC=y".
            return distinguishedName;
        }

        /// <summary>
        /// Lazily yields entries while the result has more, skipping referrals. Other exceptions
        /// from Next propagate to the caller.
        /// </summary>
        private IEnumerable<LdapEntry> SafeEnumerable(ILdapSearchResults searchResults) {
            while (searchResults.HasMore()) {
                LdapEntry? entry = null;
                try {
                    entry = searchResults.Next();
                } catch (LdapReferralException) {
                    // ignored
                }
                if (entry is null) {
                    continue;
                }
                yield return entry;
            }
        }

        /// <summary>
        /// Composes the LDAP filters used here from the configured attribute names. The caller must
        /// escape any user text first, because these methods pass values through as given.
        /// </summary>
        private class FiltersBuilder {
            private LDAPAttributesNames LDAPAttributesNames { get; }

            public FiltersBuilder(LDAPAttributesNames ldapAttributesNames) {
                LDAPAttributesNames = ldapAttributesNames;
            }

            /// <summary>
            /// A user filter plus a clause built from the account-control name joined with the
            /// IsActive suffix, which must not equal the IsActive mask. Their values come from
            /// LDAPAttributesNames.
            /// </summary>
            public LdapAndFilter BuildActiveUserFilter() {
                return BuildActiveAndInactiveUserFilter()
                      .And(LDAPAttributesNames.UserAccountControl + LDAPAttributesNames.UserAccountControl_IsActive, OperatorLdap.NonEqual, LDAPAttributesNames.UserAccountControl_IsActiveMask);
            }

            /// <summary>
            /// Matches person-category user objects, whether enabled or not.
            /// </summary>
            public LdapAndFilter BuildActiveAndInactiveUserFilter() {
                return new LdapAndFilter()
                      .And(LDAPAttributesNames.ObjectCategory, OperatorLdap.Equal, LDAPAttributesNames.ObjectCategoryPerson)
                      .And(LDAPAttributesNames.ObjectClass, OperatorLdap.Equal, LDAPAttributesNames.ObjectClassUser);
            }

            /// <summary>
            /// Tree groups are OUs or containers, so either class matches.
            /// </summary>
            public LdapOrFilter BuildGroupFilter() {
                return new LdapOrFilter()
                      .Or(LDAPAttributesNames.ObjectClass, OperatorLdap.Equal, LDAPAttributesNames.ObjectClassOrganizationalUnit)
                      .Or(LDAPAttributesNames.ObjectClass, OperatorLdap.Equal, LDAPAttributesNames.ObjectClassContainer);
            }

            /// <summary>
            /// Either an OU or container, or an enabled user, wrapped in an AND.
            /// </summary>
            public LdapAndFilter BuildActiveUserOrGroupFilter() {
                return new LdapAndFilter().And(BuildGroupFilter().Or(BuildActiveUserFilter()));
            }
            
            public LdapAndFilter BuildActiveAndInactiveUserOrGroupFilter() {
                return new LdapAndFilter().And(BuildGroupFilter().Or(BuildActiveAndInactiveUserFilter()));
            }
            
            /// <summary>
            /// Roles are the objects of the configured group class.
            /// </summary>
            public LdapAndFilter BuildRolesFilter() {
                return new LdapAndFilter().And(LDAPAttributesNames.ObjectClass, OperatorLdap.Equal, LDAPAttributesNames.ObjectClassGroup);
            }

            /// <summary>
            /// Matches either an OU or container whose group name contains the text, or an enabled
            /// user whose account name contains it.
            /// </summary>
            public LdapOrFilter BuildFilteredActiveUserOrGroupFilter(string filter) {
                return new LdapOrFilter().Or(BuildFilteredGroupFilter(filter)).Or(BuildFilteredActiveUserFilter(filter));
            }

            private LdapAndFilter BuildFilteredActiveUserFilter(string filter) {
                return BuildActiveUserFilter().And(LDAPAttributesNames.AccountName, OperatorLdap.ContainsSubstring, filter);
            }

            private LdapAndFilter BuildFilteredGroupFilter(string filter) {
                return new LdapAndFilter().And(LDAPAttributesNames.GroupName, OperatorLdap.ContainsSubstring, filter).And(BuildGroupFilter());
            }

            /// <summary>
            /// One equality clause on the DN attribute per name, all joined by OR, so one search
            /// can fetch an arbitrary set of known entries.
            /// </summary>
            public LdapOrFilter BuildGetEntityByDnFilter(IEnumerable<string> dNames) {
                var filter = new LdapOrFilter();
                foreach (var distinguishedName in dNames) {
                    filter = filter.Or(LDAPAttributesNames.DistinguishedName, OperatorLdap.Equal, distinguishedName);
                }

                return filter;
            }
        }

        /// <summary>
        /// Id, DN and display name of a tree group. Guid.Empty with the root DN stands for the
        /// directory root.
        /// </summary>
        private sealed record InternalGroupDescription(UserGroupId Id, string DistinguishedName, string Name);

        /// <summary>
        /// Search result with no entries, returned when a search request fails, so callers can loop
        /// over it without a null check.
        /// </summary>
        private class EmptySearchResult : ILdapSearchResults {
            public static readonly EmptySearchResult Instance = new();

            public IEnumerator<LdapEntry> GetEnumerator() {
                return Enumerable.Empty<LdapEntry>().GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                return GetEnumerator();
            }

            public bool HasMore() {
                return false;
            }

            /// <summary>
            /// Never reached by the loops here, because HasMore is always false first.
            /// </summary>
            public LdapEntry Next() {
                throw new InvalidOperationException();
            }

            public int Count => 0;

            public LdapControl[] ResponseControls => Array.Empty<LdapControl>();
        }
    }
}
