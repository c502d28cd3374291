namespace TelreRex.Enterprise.SDK.Models.LocalSecurityApi;

/// <summary>
/// Restrictions the client applies locally.
/// </summary>
public record LocalSecurity(bool PutWatermark, bool ForbidSnapshots, bool ForbidArchiveExport, bool ForbidReports, bool ForbidSettings);

/// <summary>
/// New local restrictions, all of them at once.
/// </summary>
public record LocalSecurityUpdateRequest(bool PutWatermark, bool ForbidSnapshots, bool ForbidArchiveExport, bool ForbidReports, bool ForbidSettings);
