using System.Text.Json.Nodes;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.SDK.API.EventsHandlingConfigApi;

namespace TelreRex.Enterprise.Api.Shared;

/// <summary>
/// Values an update request holds for what the client left out, as opposed to null which clears.
/// </summary>
internal static class UndefinedConstants
{
    public static readonly JsonNode JsonNode = UpdateAnalyticsServerEventTriggerRequest.UndefinedExpression;

    public static readonly ToDoListId ToDoList = UpdateAnalyticsServerEventTriggerRequest.UndefinedToDoList;
}
