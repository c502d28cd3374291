/*
 * Supplies localized message strings for errors and states such as not found, unauthorized,
 * forbidden or disconnected, plus two properties named as templates, for channel names and
 * unsupported types.
 */
namespace TelreRex.Enterprise.Domain.Reporters;

public interface ILocalization
{
    string UserNotFound { get; }

    string FilterEmptyError { get; }

    string NullUserName { get; }
    
    string DefaultChannelNameTemplate { get; }

    string ChannelsListIsEmptyError { get; }

    string EmptyObjectId { get; }

    string UnsupportedTypeTemplate { get; }

    string BadRequestError { get; }

    string NotModified { get; }

    string UnauthorizedError { get; }

    string ForbiddenError { get; }

    string ServerDisconnected { get; }

    string ServerNotFound { get; }

    string RoleIsDeleted { get; }

    string ParseExpressionError { get; }
}
