using System.Text.Json.Serialization;
using TelreRex.Enterprise.Domain.Shared;

namespace AdStorage.Entities;

/// <summary>
/// Описывает права сервера NVR
/// </summary>
public sealed record NvrServerPermissionsDTO([property: JsonPropertyName("Id")] NvrServerId Id, 
    [property: JsonPropertyName("R")] NvrServerRole Role, [property: JsonPropertyName("O")]int CanCreateOrders) : IServerPermissionsDTO;
