namespace TelreRex.Enterprise.Api.UsersConfig.Converters;

using SDK.Models.LocalSecurityApi;

/// <summary>
/// Local security of a user or role as the API sends it.
/// </summary>
internal static class SubjectLocalSecurityConverter
{
    public static LocalSecurity Convert(SubjectLocalSecurity value) => new(
        value.PutWatermark,
        value.ForbidSnapshots,
        value.ForbidArchiveExport,
        value.ForbidReports,
        value.ForbidSettings);
}

/// <summary>
/// The API's new local security as the repositories take it.
/// </summary>
internal static class LocalSecurityConverter
{
    public static SubjectLocalSecurity Convert(LocalSecurityUpdateRequest value) => new(
        value.PutWatermark,
        value.ForbidSnapshots,
        value.ForbidArchiveExport,
        value.ForbidReports,
        value.ForbidSettings);
}
