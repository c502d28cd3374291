using System.Text.Json.Serialization;
using TelreRex.Enterprise.Domain.Shared;

namespace AdStorage.Entities;

/// <summary>
/// Описывает права сервера аналитики
/// </summary>
public sealed record AnalyticsServerPermissionsDTO([property: JsonPropertyName("Id")] AnalyticsServerId Id, 
    [property: JsonPropertyName("P")]AnalyticsServerPermissions Permissions) : IServerPermissionsDTO;
