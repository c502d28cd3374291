/*
 * Turns MVC model-state errors into a 400 result whose body is a list of strings, with one string
 * for each entry whose state is not Valid.
 */
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Linq;

namespace TelreRex.Enterprise.App.Infrastructure
{
	public static class BadRequestCustomFormatter
	{
		public static BadRequestObjectResult Format(ActionContext context)
		{
			var errors = context.ModelState
				.Where(r => r.Value is not null && r.Value.ValidationState != Microsoft.AspNetCore.Mvc.ModelBinding.ModelValidationState.Valid)
				.Select(
					r =>
					{
						var errs = r.Value.Errors.Select(e => e.ErrorMessage).Where(msg => !string.IsNullOrWhiteSpace(msg));

						return CustomBadRequestFormat(r.Key, errs);
					})
				.ToList();

			return new BadRequestObjectResult(errors);
		}

		internal static string CustomBadRequestFormat(string paramName, IEnumerable<string> errors)
		{
			// For example, key "Name" with messages "Required" and "Too long" gives "Name -
			// Required;Too long". A blank key drops the prefix, and an entry whose messages are
			// all blank gives just "Name - ".
			var paramNameString = string.IsNullOrWhiteSpace(paramName) ? string.Empty : paramName + " - ";
			return paramNameString + string.Join(';', errors);
		}
	}
}
