/*
 * Stores NVR server configurations and per-role analytics server permissions through a new EF Core
 * context for each call, and also adds roles. The NVR methods find rows by InternalId and report a
 * missing or duplicate row to the reporter, returning false or null. Otherwise they save and then
 * raise the matching private event; the explicit interface events forward subscriptions to those
 * private events. Passwords are stored encrypted by GuardantService together with a method and
 * salt, and are decoded back to plain text when a configuration is built. The permission methods
 * load a role with its permission rows, match the rows by the server id string, save, and raise
 * AnalyticsServerPermissionsChanged.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Storage.Entities;

namespace TelreRex.Enterprise.Storage;

public abstract partial class BaseImplementationStorage: IStorage
{
    #region INvrServersStorage
    
    /// <summary>
    /// Subscribers added through the interface land on the same private delegate that the methods
    /// below invoke, so events raised here reach them.
    /// </summary>
    event Action<NvrServerId, NvrServerConfiguration>? IServersConfigurationRepository<NvrServerId, NvrServerConfiguration, NvrServerIdentity>.ServerAdded
    {
        add => NvrServerAdded += value;
        remove => NvrServerAdded -= value;
    }

    event Action<NvrServerId, NvrServerConfiguration, NvrServerConfiguration>? IServersConfigurationRepository<NvrServerId, NvrServerConfiguration, NvrServerIdentity>.ServerUpdated
    {
        add => NvrServerUpdated += value;
        remove => NvrServerUpdated -= value;
    }

    event Action<NvrServerId>? IServersConfigurationRepository<NvrServerId, NvrServerConfiguration, NvrServerIdentity>.ServerRemoved
    {
        add => NvrServerRemoved += value;
        remove => NvrServerRemoved -= value;
    }

    /// <summary>
    /// Backing delegates for the interface events; null until something subscribes, hence the
    /// ?.Invoke calls.
    /// </summary>
    private event Action<NvrServerId, NvrServerConfiguration>? NvrServerAdded;
    private event Action<NvrServerId, NvrServerConfiguration, NvrServerConfiguration>? NvrServerUpdated;
    private event Action<NvrServerId>? NvrServerRemoved;

    RepositoryCapabilities IServersConfigurationRepository<NvrServerId, NvrServerConfiguration, NvrServerIdentity>.Capabilities { get; } = new(true, true);

    /// <summary>
    /// Loads every row in one query and converts each one without decoding passwords; the reporter
    /// is not used. The converter below returns true for every row, so a stored InternalId that is
    /// not a GUID makes Guid.Parse throw and ends the whole listing.
    /// </summary>
    async Task<IReadOnlyList<NvrServerIdentity>> IServersConfigurationRepository<NvrServerId, NvrServerConfiguration, NvrServerIdentity>.GetAllAsync(IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        await using var readContext = GetContext();
        var dtos = await readContext.NvrServerConfigurations.ToArrayAsync(cancellationToken);

        var result = new List<NvrServerIdentity>(dtos.Length);
        foreach (var dto in dtos)
        {
            if (TryConvertToNvrServerIdentity(dto, out var identity))
                result.Add(identity);
        }

        return result;
    }

    /// <summary>
    /// Always returns false without touching storage or the reporter, so a server id can never be
    /// changed through this repository.
    /// </summary>
    public Task<bool> TryUpdateIdAsync(NvrServerId oldServerId, NvrServerId newServerId, IUpdateIdOnExistingConfigurationReporter reporter, CancellationToken cancellationToken)
    {
        return Task.FromResult(false);
    }

    /// <summary>
    /// Re-encrypts the new password into the existing row, saves, and then raises NvrServerUpdated
    /// with an old and a new configuration.
    /// </summary>
    public async Task<bool> TryUpdatePasswordAsync(NvrServerId serverId, string password,
        IServerConfigurationReporter reporter, CancellationToken cancellationToken)
    {
        await using var updateContext = GetContext();

        var cfgRow = await updateContext.NvrServerConfigurations
            .FirstOrDefaultAsync(r => r.InternalId == serverId.InternalId, cancellationToken);
        if (cfgRow == null)
        {
            reporter.ServerNotFound();
            return false;
        }

        // The old plain-text password is needed only to hash it for the old configuration in the
        // event; a stored empty password stays empty and is not decoded.
        var oldPassword = string.IsNullOrEmpty(cfgRow.Password)
            ? string.Empty
            : GuardantService.Decode(new EncryptedValue<string>(cfgRow.Password, cfgRow.EncryptMethod), new IV(cfgRow.Salt));

        // The row's Salt is never rewritten here, so a row created by
        // TryAddServerConfigurationAsync (default salt) keeps taking the first branch on every
        // update.
        var encryptedPassword = cfgRow.Salt == default 
            ? GuardantService.Encrypt(password) // create new with non random init vector
            : GuardantService.Encrypt(password, new IV(cfgRow.Salt), false); // use existing with random init vector
        
        cfgRow.Password = encryptedPassword.Value;
        // The method is stored beside the ciphertext because decoding needs the same method later.
        cfgRow.EncryptMethod = encryptedPassword.Method;
        
        await updateContext.SaveChangesAsync(cancellationToken);
        
        // Built from the plain-text password; the stored title is reused.
        var newCfg =  new NvrServerConfiguration(serverId, password, cfgRow.LastKnowTitle);
        
        // The old configuration differs from the new one only in PasswordHash, so listeners can
        // tell that the password changed by comparing hashes.
        var oldCfg =  newCfg with
        {
            PasswordHash = NvrServerConfiguration.ComputePasswordHash(oldPassword)
        };
        
        NvrServerUpdated?.Invoke(serverId, oldCfg, newCfg);
        
        return true;
    }

    /// <summary>
    /// Saves a new title and raises NvrServerUpdated with configurations that differ only in
    /// LastKnownTitle.
    /// </summary>
    public async Task<bool> TryUpdateLastKnownTitleAsync(NvrServerId serverId, string title,
        IServerConfigurationReporter reporter, CancellationToken cancellationToken)
    {
        await using var updateContext = GetContext();

        var analyticsServerConfigurationDto = await updateContext.NvrServerConfigurations
            .FirstOrDefaultAsync(r =>  r.InternalId == serverId.InternalId, cancellationToken);
        
        if (analyticsServerConfigurationDto == null)
        {
            reporter.ServerNotFound();
            return false;
        }

        // An unchanged title returns true with no save and no event.
        if (analyticsServerConfigurationDto.LastKnowTitle == title)
            return true;
        
        var oldTitle = analyticsServerConfigurationDto.LastKnowTitle;
        analyticsServerConfigurationDto.LastKnowTitle = title;
        await updateContext.SaveChangesAsync(cancellationToken);

        // The title is already saved at this point, so if the stored password cannot be decoded
        // the method still returns true but raises no event; the decode error goes to the
        // reporter.
        if (TryConvert(serverId, analyticsServerConfigurationDto, reporter, out var result))
        {
            NvrServerUpdated?.Invoke(serverId, result with
            {
                LastKnownTitle = oldTitle,
            }, result with
            {
                LastKnownTitle = title,
            });
        }
        
        return true;
    }

    /// <summary>
    /// The row is removed and saved before NvrServerRemoved fires, so listeners never see a server
    /// that is still stored.
    /// </summary>
    public async Task<bool> TryRemoveServerConfigurationAsync(NvrServerId serverId, IServerConfigurationReporter reporter, CancellationToken cancellationToken)
    {
        await using var deleteContext = GetContext();

        var cfgRow = await deleteContext.NvrServerConfigurations
            .FirstOrDefaultAsync(r => r.InternalId == serverId.InternalId, cancellationToken);
        if (cfgRow == null)
        {
            reporter.ServerNotFound();
            return false;
        }

        deleteContext.NvrServerConfigurations.Remove(cfgRow);
        await deleteContext.SaveChangesAsync(cancellationToken);

        NvrServerRemoved?.Invoke(serverId);

        return true;
    }

    /// <summary>
    /// Returns null both when the row is missing (ServerNotFound) and when its password fails to
    /// decode (reported through TryConvert).
    /// </summary>
    public async Task<NvrServerConfiguration?> TryGetServerConfigurationAsync(NvrServerId serverId, IServerConfigurationReporter reporter,
        CancellationToken cancellationToken)
    {
        await using var readContext = GetContext();

        var analyticsServerConfigurationDto = await readContext.NvrServerConfigurations
            .FirstOrDefaultAsync(r => r.InternalId == serverId.InternalId, cancellationToken);
        if (analyticsServerConfigurationDto == null)
        {
            reporter.ServerNotFound();
            return null;
        }

        return TryConvert(serverId, analyticsServerConfigurationDto, reporter, out var result) ? result : null;
    }

    /// <summary>
    /// The reporter is cast to IGuardantDecodeErrorReporter, so a reporter that does not implement
    /// it throws InvalidCastException whenever a non-empty stored password has to be decoded.
    /// </summary>
    private bool TryConvert(NvrServerId serverId, NvrServerConfigurationDTO dto, 
        IServerConfigurationReporter reporter,
        [NotNullWhen(true)] out NvrServerConfiguration? result)
    {
        var password = string.Empty;
        // An empty stored password skips decoding and yields an empty plain-text password, which
        // counts as success.
        if (!string.IsNullOrEmpty(dto.Password) &&
            !GuardantService.TryDecodeString(new(dto.Password, dto.EncryptMethod), new (dto.Salt), (IGuardantDecodeErrorReporter)reporter, out password))
        {
            result = null;
            return false;
        }
        
        result = new(
            ServerId: serverId,
            Password: password,
            LastKnownTitle: dto.LastKnowTitle 
        );
        return true;
    }

    /// <summary>
    /// Adds a configuration only if no row has the same InternalId; otherwise it reports
    /// ConfigurationAlreadyExist and returns false.
    /// </summary>
    public async Task<bool> TryAddServerConfigurationAsync(NvrServerConfiguration cfg, 
        IAddConfigurationReporter reporter, CancellationToken cancellationToken)
    {
        await using var updateContext = GetContext();

        var cfgRow = await updateContext.NvrServerConfigurations
            .FirstOrDefaultAsync(r => r.InternalId == cfg.ServerId.InternalId, cancellationToken);
        if (cfgRow != null)
        {
            reporter.ConfigurationAlreadyExist();
            return false;
        }

        // No salt is set on the new row, so it keeps the default Salt value that
        // TryUpdatePasswordAsync checks for.
        var encryptedPassword = GuardantService.Encrypt(cfg.Password); // create new with non-random init vector
        
        // Username is always stored empty, since the configuration has no user name to copy.
        cfgRow = new()
        {
            InternalId = cfg.ServerId.InternalId,
            Username = string.Empty,
            Password = encryptedPassword.Value,
            EncryptMethod = encryptedPassword.Method,
            LastKnowTitle = cfg.LastKnownTitle,
        };
        await updateContext.NvrServerConfigurations.AddAsync(cfgRow, cancellationToken);
        await updateContext.SaveChangesAsync(cancellationToken);

        // The event copy carries a PasswordHash computed from the plain-text password, matching
        // the hashes produced in TryUpdatePasswordAsync.
        var result = cfg with
        {
            PasswordHash = NvrServerConfiguration.ComputePasswordHash(cfg.Password)
        };
        
        NvrServerAdded?.Invoke(cfg.ServerId, result);
        
        return true;
    }

    /// <summary>
    /// Builds only the id and title, so listing servers never needs to decode a password.
    /// </summary>
    private static bool TryConvertToNvrServerIdentity(NvrServerConfigurationDTO dto,
        [NotNullWhen(true)] out NvrServerIdentity? identity)
    {
        identity = new(
            ServerId: new NvrServerId(Guid.Parse(dto.InternalId)),
            LastKnownTitle: dto.LastKnowTitle
        );
        return true;
    }

    #endregion
    
    #region IUserRolesStorage
    
    public event AnalyticsServerPermissionsChangedHandler? AnalyticsServerPermissionsChanged;
    /// <summary>
    /// Reads with AsNoTracking because nothing is saved; a missing role is reported and returns
    /// null.
    /// </summary>
    public async Task<IReadOnlyList<AnalyticsServerId>?> TryGetAnalyticsServersAsync(RoleId roleId, IRoleOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        await using var readContext = GetContext();

        var rolesDto = readContext.Roles
            .AsNoTracking()
            .Include(r => r.AnalyticsServerPermissions)
            .FirstOrDefault(r => r.Id == roleId.InternalId);
        if (rolesDto == null)
        {
            reporter.RoleNotFound();
            return null;
        }

        return ConvertToServerIds(rolesDto.AnalyticsServerPermissions, reporter);
    }

    /// <summary>
    /// Returns null only when the role is missing. A role with no entry for the server gets a new
    /// empty AnalyticsServerPermissions, the same value the delete methods publish after removing
    /// an entry.
    /// </summary>
    public async Task<AnalyticsServerPermissions?> TryGetServerPermissionsAsync(RoleId roleId, AnalyticsServerId serverId,
        IServerPermissionsOperationReporter reporter, CancellationToken cancellationToken)
    {
        await using var readContext = GetContext();

        var rolesDto = readContext.Roles
            .AsNoTracking()
            .Include(r => r.AnalyticsServerPermissions)
            .FirstOrDefault(r => r.Id == roleId.InternalId);
        if (rolesDto == null)
        {
            ((IRolesOperationReporter)reporter).RoleNotFound(roleId);
            return null;
        }

        // Entries are matched on InternalId against serverId.ToString(), so stored ids must use
        // exactly that string form.
        var permissionsDto = rolesDto.AnalyticsServerPermissions
            .FirstOrDefault(r => r.InternalId == serverId.ToString());
        if (permissionsDto == null)
            return new AnalyticsServerPermissions();

        return permissionsDto.AnalyticsServerPermissions;
    }

    /// <summary>
    /// The role is loaded with tracking so that edits to its permission rows are written by
    /// SaveChangesAsync.
    /// </summary>
    public async Task<bool> TryAddOrUpdateServerPermissionsAsync(RoleId roleId, AnalyticsServerId serverId,
        Func<AnalyticsServerPermissions?, AnalyticsServerPermissions> getNewPermissions,
        IServerPermissionsOperationReporter reporter, CancellationToken cancellationToken)
    {
        await using var updateContext = GetContext();

        var roleDto = updateContext.Roles
            .Include(r => r.AnalyticsServerPermissions)
            .FirstOrDefault(r => r.Id == roleId.InternalId);
        if (roleDto == null)
        {
            ((IRolesOperationReporter)reporter).RoleNotFound(roleId);
            return false;
        }
        
        var permissionsDto = roleDto.AnalyticsServerPermissions.FirstOrDefault(r => r.InternalId == serverId.ToString());

        // The callback receives null when the role has no entry for this server, and its return
        // value is stored whether the entry is new or existing.
        var newPermissions = getNewPermissions(permissionsDto?.AnalyticsServerPermissions);
        
        if (permissionsDto == null)
        {
            // New entry: created for this role and added to its collection, so it is inserted on
            // save.
            permissionsDto = AnalyticsServerPermissionDTO.Create(serverId.ToString(), newPermissions, roleDto);
            
            roleDto.AnalyticsServerPermissions.Add(permissionsDto);
        }
        else
        {
            permissionsDto.InternalId = serverId.ToString();
            permissionsDto.AnalyticsServerPermissions = newPermissions;
        }

        await updateContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        var roleIdentity = new RoleIdentity(roleId, roleDto.Name);
        // Fires after the save, with the role name read from the stored row and the permissions
        // the callback returned.
        AnalyticsServerPermissionsChanged?.Invoke(roleIdentity, serverId, newPermissions);
        
        return true;
    }

    /// <summary>
    /// Deletes one role's entry for a server; a missing entry is reported as ServerNotFound through
    /// IServerOperationReporter.
    /// </summary>
    public async Task<bool> TryDeleteServerPermissionsAsync(RoleId roleId, AnalyticsServerId serverId,
        IServerPermissionsOperationReporter reporter, CancellationToken cancellationToken)
    {
        await using var deleteContext = GetContext();

        var rolesDto = deleteContext.Roles
            .Include(r => r.AnalyticsServerPermissions)
            .FirstOrDefault(r => r.Id == roleId.InternalId);
        if (rolesDto == null)
        {
            ((IRolesOperationReporter)reporter).RoleNotFound(roleId);
            return false;
        }
        
        var permissionsDto = rolesDto.AnalyticsServerPermissions
            .FirstOrDefault(r => r.InternalId == serverId.ToString());
        if (permissionsDto == null)
        {
            ((IServerOperationReporter)reporter).ServerNotFound();
            return false;
        }
        
        deleteContext.AnalyticsServerPermissions.Remove(permissionsDto);

        await deleteContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        var roleIdentity = new RoleIdentity(roleId, rolesDto.Name);
        // Listeners get an empty permission set, the same value TryGetServerPermissionsAsync
        // returns when no entry exists.
        AnalyticsServerPermissionsChanged?.Invoke(roleIdentity, serverId, new ());

        return true;
    }

    /// <summary>
    /// Removes the server's entry from every role that has one and returns those role ids, or null
    /// when no role had an entry.
    /// </summary>
    public async Task<IReadOnlyList<RoleId>?> RemoveServerForAllRolesAsync(AnalyticsServerId serverId, IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        await using var deleteContext = GetContext();

        // The query selects only roles that have an entry for the server, so every loaded role
        // normally yields one removal.
        var roleDtos = await deleteContext.Roles
            .Include(r => r.AnalyticsServerPermissions)
            .Where(r => r.AnalyticsServerPermissions.Any(sp => sp.InternalId == serverId.ToString()))
            .ToArrayAsync(cancellationToken);

        List<RoleId>? result = null;
        foreach(var roleDto in roleDtos)
        {
            var permissionsDto = roleDto.AnalyticsServerPermissions.FirstOrDefault(r => r.InternalId == serverId.ToString());
            if (permissionsDto == null) 
                continue;
            deleteContext.RemoveRange(permissionsDto);
            (result ??= []).Add(new (roleDto.Id));

            var roleIdentity = new RoleIdentity(new (roleDto.Id), roleDto.Name);
            // The change event for each role is raised inside the loop, before SaveChangesAsync is
            // called.
            AnalyticsServerPermissionsChanged?.Invoke(roleIdentity, serverId, new ());
        }

        // With no matching roles nothing is saved and null is returned instead of an empty list.
        if (result == null)
            return null;

        await deleteContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        return result;
    }
    
    public event Action<RoleIdentity>? RoleRemoved;
    public event Action<RoleGraphEntry>? RoleRelationsChanged;
    public event Action<RoleDescription>? RolePropertiesChanged;
    public event Action<RoleLocalSecurity>? RoleLocalSecurityChanged;
    /// <summary>
    /// Both accessors discard the handler, so subscribing has no effect and this event is never
    /// raised.
    /// </summary>
    event Action IRolesRepository.CacheUpdated { add {} remove {} }
    RolesRepositoryCapabilities IRolesRepository.Capabilities { get; } = new (true);
    
    /// <summary>
    /// Adds a role only if no role has the same name, and places it after all existing roles in
    /// order.
    /// </summary>
    public async Task<RoleIdentity?> TryAddRoleAsync(string name, ICreateOrUpdateRoleReporter reporter, CancellationToken cancellationToken)
    {
        await using var context = GetContext();
        var roleDto = await context.Roles
            .FirstOrDefaultAsync(r => r.Name == name, cancellationToken);

        if (roleDto != null)
        {
            reporter.RoleWithTheSameNameAlreadyExist(name);
            return null;
        }
        
        // Casting to uint? makes Max over an empty table return null, which becomes 0; with
        // existing orders 0, 1 and 4 the new role gets 5.
        var nextOrder = context.Roles.Max(r => (uint?)r.Order + 1) ?? 0;

        roleDto = new ()
        {
            Name = name,
            Order = nextOrder,
        };
            
        // The tracked entity returned by AddAsync is kept so that its Id can be read after the
        // save.
        roleDto = (await context.AddAsync(roleDto, cancellationToken)).Entity;

        await context.SaveChangesAsync(cancellationToken);

        return new RoleIdentity(new (roleDto.Id), roleDto.Name);
    }
    #endregion
}
