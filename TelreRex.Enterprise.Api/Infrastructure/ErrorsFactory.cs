/*
 * Builds MVC action results whose body is a list of error strings paired with an HTTP status. Most
 * helpers wrap one localized message from ILocalization in an ObjectResult with a fixed status
 * (400, 304, 401 or 403). The two server helpers use NotFoundObjectResult, which gives 404.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Api.Infrastructure
{
    internal static class ErrorsFactory
    {
        /// <summary>
        /// The status is applied only when errors is non-empty. With an empty list the StatusCode
        /// stays null and the framework default status applies. For example, an empty list with 409
        /// produces an empty body without 409.
        /// </summary>
        public static ActionResult ActionResult(IReadOnlyList<string> errors,
            int lastStatusCode)
        {
            var result = new ObjectResult(errors);
            if (errors.Count > 0)
            {
                result.StatusCode = lastStatusCode;
            }

            return result;
        }

        /// <summary>
        /// Takes caller text as is, while the overload below uses the localized generic message.
        /// </summary>
        public static ActionResult BadRequestResult(string message)
        {
            var result = new ObjectResult(new List<string> { message });
            result.StatusCode = StatusCodes.Status400BadRequest;
            return result;
        }

        public static ActionResult BadRequestResult(ILocalization localization)
        {
            var result = new ObjectResult(new List<string> { localization.BadRequestError });
            result.StatusCode = StatusCodes.Status400BadRequest;
            return result;
        }

        /// <summary>
        /// The localized template is filled with message at placeholder {0}. A template without a
        /// placeholder drops the message, and one referring to a higher index makes String.Format
        /// throw FormatException.
        /// </summary>
        public static ActionResult ParseExpressionError(string message, ILocalization localization)
        {
            var result = new ObjectResult(new List<string> { String.Format(localization.ParseExpressionError, message) });
            result.StatusCode = StatusCodes.Status400BadRequest;
            return result;
        }

        public static ActionResult NotModified(ILocalization localization)
        {
            var result = new ObjectResult(new List<string> { localization.NotModified });
            result.StatusCode = StatusCodes.Status304NotModified;
            return result;
        }

        public static ActionResult Unauthorized(ILocalization localization)
        {
            var result = new ObjectResult(new List<string> { localization.UnauthorizedError });
            result.StatusCode = StatusCodes.Status401Unauthorized;
            return result;
        }

        public static ActionResult Forbidden(ILocalization localization)
        {
            var result = new ObjectResult(new List<string> { localization.ForbiddenError });
            result.StatusCode = StatusCodes.Status403Forbidden;
            return result;
        }

        /// <summary>
        /// Reported as 404, like ServerNotFound, so clients can tell the two apart only by the
        /// message text.
        /// </summary>
        public static ActionResult ServerDisconnected(ILocalization localization)
        {
            return new NotFoundObjectResult(new List<string> { localization.ServerDisconnected });
        }

        public static ActionResult ServerNotFound(ILocalization localization)
        {
            return new NotFoundObjectResult(new List<string> { localization.ServerNotFound });
        }
    }
}
