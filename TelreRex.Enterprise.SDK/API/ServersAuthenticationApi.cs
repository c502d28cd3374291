using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;

namespace TelreRex.Enterprise.SDK.API.AcquireApproveApi
{
    /// <summary>
    /// A video server's request to approve a user's connection, with the token the user brought.
    /// </summary>
    public record Request(VideoServerId ServerId, string Token);

    /// <summary>
    /// Approved connection: the server and the permissions sent to it.
    /// </summary>
    public record ApproveConnectionResult(VideoServerId ServerId, ServerPermissions Permissions);
}

namespace TelreRex.Enterprise.SDK.API.AnalyticsServerAuthenticationApi
{
    /// <summary>
    /// Access token to an analytics server with the permissions it carries.
    /// </summary>
    public record AcquireAccessResult(AnalyticsServerId ServerId, AnalyticsServerPermissions Permissions, string Token);
}

namespace TelreRex.Enterprise.SDK.API.NvrServerAuthenticationApi
{
    /// <summary>
    /// Access token to a recorder with the permissions it carries.
    /// </summary>
    public record AcquireAccessResult(NvrServerId ServerId, NvrServerPermissions Permissions, string Token);
}
