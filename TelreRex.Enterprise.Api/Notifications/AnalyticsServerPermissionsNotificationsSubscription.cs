/*
 * Specializes the generic permissions subscription for analytics servers, whose composition
 * service yields a nullable permissions value. Callers go through CreateAsync, which loads role
 * ids before the private constructor runs. The constructor hooks AnalyticsServerPermissionsChanged
 * to the base OnPermissionsChanged, and the base DisposeAsync unhooks it.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.SDK.Models;

namespace TelreRex.Enterprise.Api.Notifications
{
    internal class AnalyticsServerPermissionsNotificationsSubscription : PermissionsNotificationsSubscription<
        AnalyticsServerId, AnalyticsServerPermissions?, AnalyticsServerPermissions,
        AnalyticsServerPermissionsChangedEventArgs>
    {
        private AnalyticsServerPermissionsNotificationsSubscription(UserId userId, IReadOnlyList<RoleId> roleIds,
            IAnalyticsServersPermissionsService permissionsService, IRolesRepository rolesRepository,
            IWebApiReportersFactory reportersFactory)
            : base(userId, roleIds, permissionsService, rolesRepository, reportersFactory)
        {
            // Runs after the base constructor has stored the role ids and subscribed to role
            // relation changes, so even an immediate event is filtered against loaded roles.
            rolesRepository.AnalyticsServerPermissionsChanged += OnPermissionsChanged;
        }

        protected override void UnSubscribeFromPermissionsChanged(IRolesRepository rolesRepository)
        {
            // Must remove the exact handler added in the constructor. The base disposal flag makes
            // this run at most once.
            rolesRepository.AnalyticsServerPermissionsChanged -= OnPermissionsChanged;
        }

        public static async
            Task<IPermissionsNotificationsSubscription<AnalyticsServerPermissionsChangedEventArgs>> CreateAsync(
                UserId userId, IAnalyticsServersPermissionsService permissionsService,
                IRolesRepository rolesRepository, IWebApiReportersFactory reportersFactory,
                CancellationToken cancellationToken)
        {
            // Role ids are fetched here because a constructor cannot await. If the role search
            // yields null, the list is empty and no permission event passes the role filter until
            // a role relation change refreshes it.
            var rolesIds = await GetRoleIdsAsync(userId, rolesRepository, reportersFactory, cancellationToken);
            return new AnalyticsServerPermissionsNotificationsSubscription(userId, rolesIds, permissionsService,
                rolesRepository, reportersFactory);
        }

        protected override AnalyticsServerPermissions Cast(AnalyticsServerPermissions? permissions)
        {
            // The base returns before calling Cast when the composition is null, so Value is read
            // only on a present value.
            return permissions!.Value;
        }

        protected override AnalyticsServerPermissionsChangedEventArgs CreateArgs(AnalyticsServerId serverId,
            RoleId roleId, AnalyticsServerPermissions permissions)
        {
            return new AnalyticsServerPermissionsChangedEventArgs(serverId, roleId, permissions);
        }
    }
}
