using System.Globalization;

using Microsoft.AspNetCore.Http;

namespace TelreRex.Enterprise.Api.Infrastructure;

static class LocalizationHelper
{
    public static CultureInfo? DetectCultureOrNull(this HttpRequest request)
    {
        // Only the first language tag of the first Accept-Language header value is used, without its quality weight.
        var clientCulture = request.Headers.AcceptLanguage.FirstOrDefault()?.Split(',')[0].Split(';')[0].Trim();

        var cultureInfo = GetSpecificCultureOrNull();

        return cultureInfo;

        CultureInfo? GetSpecificCultureOrNull()
        {
            // A missing header or a value CultureInfo cannot parse yields null, not an exception.
            try
            {
                return clientCulture is not null
                           ? CultureInfo.CreateSpecificCulture(clientCulture)
                           : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
