namespace TelreRex.Enterprise.SDK.Models.LocalSecurityApi;

/// <summary>
/// Restrictions the client applies locally.
/// </summary>
public record LocalSecurity(bool PutWatermark, bool ForbidSnapshots, bool ForbidArchiveExport, bool ForbidReports, bool ForbidSettings);

/// <summary>
/// Changes of the local restrictions; null values are kept as they are.
/// </summary>
public record LocalSecurityUpdateRequest(bool? PutWatermark, bool? ForbidSnapshots, bool? ForbidArchiveExport, bool? ForbidReports, bool? ForbidSettings);
