/*
 * Answers any action gated behind a disabled feature with HTTP 403. The body is a one-item list
 * holding the localized forbidden message, whichever features were disabled. Setting
 * context.Result short-circuits the action so it never runs.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.FeatureManagement.Mvc;
using TelreRex.Enterprise.Localization.Reporters;

namespace TelreRex.Enterprise.App.Infrastructure
{
    public class RedirectDisabledFeatureHandler: IDisabledFeaturesHandler
    {
        public RedirectDisabledFeatureHandler()
        { 
        }

        public Task HandleDisabledFeatures(IEnumerable<string> features, Microsoft.AspNetCore.Mvc.Filters.ActionExecutingContext context)
        {
            var errors = new List<string>() { ErrorsMessages.ForbiddenError };
            context.Result = new Microsoft.AspNetCore.Mvc.ObjectResult(errors) { StatusCode = (int)System.Net.HttpStatusCode.Forbidden };
            return Task.CompletedTask;
        }
    }
}
