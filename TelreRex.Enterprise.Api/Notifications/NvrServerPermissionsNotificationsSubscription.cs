/*
 * Binds the generic permissions subscription to NVR servers, where the nullable and non-nullable
 * permission types are the same. CreateAsync resolves role ids and then runs the private
 * constructor. The constructor hooks NvrServerPermissionsChanged, and the base DisposeAsync
 * removes it through UnSubscribeFromPermissionsChanged.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.SDK.Models;

namespace TelreRex.Enterprise.Api.Notifications
{
    internal class NvrServerPermissionsNotificationsSubscription : PermissionsNotificationsSubscription<NvrServerId,
        NvrServerPermissions, NvrServerPermissions, NvrServerPermissionsChangedEventArgs>
    {
        private NvrServerPermissionsNotificationsSubscription(UserId userId, IReadOnlyList<RoleId> roleIds,
            INvrServersPermissionsService permissionsService, IRolesRepository rolesRepository,
            IWebApiReportersFactory reportersFactory)
            : base(userId, roleIds, permissionsService, rolesRepository, reportersFactory)
        {
            // Added after the base constructor has stored the role ids and hooked
            // RoleRelationsChanged, so both handlers are live once construction ends.
            rolesRepository.NvrServerPermissionsChanged += OnPermissionsChanged;
        }

        protected override void UnSubscribeFromPermissionsChanged(IRolesRepository rolesRepository)
        {
            // Removes the handler added in the constructor. Skipping this would keep the
            // repository firing into a disposed subscription.
            rolesRepository.NvrServerPermissionsChanged -= OnPermissionsChanged;
        }

        public static async Task<IPermissionsNotificationsSubscription<NvrServerPermissionsChangedEventArgs>>
            CreateAsync(UserId userId, INvrServersPermissionsService permissionsService,
                IRolesRepository rolesRepository, IWebApiReportersFactory reportersFactory,
                CancellationToken cancellationToken)
        {
            // Awaited before construction because the base filters events against these ids. A
            // null role search gives an empty list.
            var rolesIds = await GetRoleIdsAsync(userId, rolesRepository, reportersFactory, cancellationToken);
            return new NvrServerPermissionsNotificationsSubscription(userId, rolesIds, permissionsService,
                rolesRepository, reportersFactory);
        }

        protected override NvrServerPermissions Cast(NvrServerPermissions permissions)
        {
            // Identity conversion. The base null check on the composition is the only null guard
            // for this type.
            return permissions;
        }

        /// <summary>
        /// roleId is the role whose change triggered the event, while permissions is the user's
        /// full composition for the server, not that role's own permissions.
        /// </summary>
        protected override NvrServerPermissionsChangedEventArgs CreateArgs(NvrServerId serverId, RoleId roleId,
            NvrServerPermissions permissions)
        {
            return new NvrServerPermissionsChangedEventArgs(serverId, roleId, permissions);
        }
    }
}
