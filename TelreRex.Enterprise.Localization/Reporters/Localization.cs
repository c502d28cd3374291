/*
 * Serves the message texts asked for through ILocalization, each property forwarding to the member
 * of ErrorsMessages with the same name. Nothing is cached or formatted here: every read returns
 * what ErrorsMessages returns at that moment.
 */
using TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Тексты сообщений для ответов API и хабов
/// </summary>
internal class Localization : ILocalization
{
    public string UserNotFound => ErrorsMessages.UserNotFound;

    public string FilterEmptyError => ErrorsMessages.FilterEmptyError;

    public string NullUserName => ErrorsMessages.NullUserName;

    /// <summary>
    /// Template members such as this one and UnsupportedTypeTemplate are returned unformatted, so
    /// the caller must supply their arguments.
    /// </summary>
    public string DefaultChannelNameTemplate => ErrorsMessages.DefaultChannelNameTemplate;

    public string ChannelsListIsEmptyError => ErrorsMessages.ChannelsListIsEmptyError;

    public string EmptyObjectId => ErrorsMessages.EmptyObjectId;

    public string UnsupportedTypeTemplate => ErrorsMessages.UnsupportedTypeTemplate;

    public string BadRequestError => ErrorsMessages.BadRequestError;

    public string NotModified => ErrorsMessages.NotModified;

    public string UnauthorizedError => ErrorsMessages.UnauthorizedError;

    public string ForbiddenError => ErrorsMessages.ForbiddenError;

    public string ServerDisconnected => ErrorsMessages.ServerDisconnected;

    public string ServerNotFound => ErrorsMessages.ServerNotFound;

    public string RoleIsDeleted => ErrorsMessages.RoleIsDeleted;

    public string ParseExpressionError => ErrorsMessages.ParseExpressionError;
}
