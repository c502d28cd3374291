/*
 * Serves reading, adding, changing and removing to-do lists under the events-handling config
 * route. Access requires the admin policy and the EventsHandling feature to be enabled. Each
 * action follows the same pattern: it creates an error list, wraps it in a reporter built for that
 * operation and disposed when the action ends, and calls the config storage. A null or false
 * result from the storage turns the collected errors into the response; anything else is returned
 * as success.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.FeatureManagement.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.SDK.API.EventsHandlingConfigApi;

namespace TelreRex.Enterprise.Api.EventsHandling;

/// <summary>
/// The to-do lists that triggers hand to the operators of their alarms (by ToDoListId).
/// </summary>
[ApiController]
[Authorize(AuthenticationSchemes = "Bearer", Policy = "AdminRoleRequirements")]
[Route("api/eventsHandling/config/[controller]")]
[SwaggerTag("EventsHandlingConfig")]
[FeatureGate("EventsHandling")]
public sealed class ToDoListsController : ControllerBase
{
    public ToDoListsController(IEventsHandlingConfigStorage configStorage,
        ITypedWebApiReportersFactory<ToDoListsController> reportersFactory)
    {
        _configStorage = configStorage;
        _reportersFactory = reportersFactory;
    }

    private readonly IEventsHandlingConfigStorage _configStorage;
    /// <summary>
    /// The injected factory is the typed one for this controller, but it is kept through the
    /// non-generic interface, since only its factory methods are used.
    /// </summary>
    private readonly IWebApiReportersFactory _reportersFactory;

    [HttpGet]
    public async Task<ActionResult<IReadOnlyList<ToDoListIdentity>>> GetToDoListsAsync(CancellationToken cancellationToken)
    {
        // The reporter writes storage failures into this list, and BuildResult later turns the
        // list into the error response.
        ErrorsList errors = new (16);
        using IRepositoryReporter reporter = _reportersFactory.CreateRepositoryReporter(errors);
        // Only null means failure; an empty list is a success and returns 200 with no items.
        IReadOnlyList<ToDoListIdentity>? names = await _configStorage.TryGetToDoListsNamesAsync(reporter, cancellationToken);
        return names == null
            ? errors.BuildResult()
            : Ok(names);
    }

    [HttpGet("{toDoListId}")]
    public async Task<ActionResult<ToDoList>> GetToDoListAsync([FromRoute] ToDoListId toDoListId, CancellationToken cancellationToken)
    {
        ErrorsList errors = new (16);
        using IToDoListReadOperationReporter reporter = _reportersFactory.CreateToDoListReadOperationReporter(toDoListId, errors);
        ToDoList? toDoList = await _configStorage.TryGetToDoListAsync(toDoListId, reporter, cancellationToken);
        return toDoList == null
            ? errors.BuildResult()
            : Ok(toDoList);
    }

    [HttpPost]
    public async Task<ActionResult<ToDoList>> AddToDoListAsync([FromBody] [BindRequired] AddToDoListRequest request,
        CancellationToken cancellationToken)
    {
        ErrorsList errors = new (16);
        using IToDoListWriteOperationReporter reporter = _reportersFactory.CreateToDoListWriteOperationReporter(null, errors);
        // Missing actions become an empty collection, so a list can be created from a name alone.
        ToDoList? toDoList = await _configStorage.TryAddToDoListAsync(request.Name, request.Actions ?? [], reporter, cancellationToken);
        return toDoList == null
            ? errors.BuildResult()
            : Ok(toDoList);
    }

    [HttpPatch("{toDoListId}")]
    public async Task<ActionResult<ToDoList>> UpdateToDoListAsync([FromRoute] ToDoListId toDoListId,
        [FromBody] [BindRequired] UpdateToDoListRequest request, CancellationToken cancellationToken)
    {
        ErrorsList errors = new (16);
        using IToDoListWriteOperationReporter reporter = _reportersFactory.CreateToDoListWriteOperationReporter(toDoListId, errors);
        // Name and Actions are passed through as they arrived, null included; how a null field is
        // treated is up to the storage.
        ToDoList? toDoList = await _configStorage.TryUpdateToDoListAsync(toDoListId, request.Name, request.Actions, reporter, cancellationToken);
        return toDoList == null
            ? errors.BuildResult()
            : Ok(toDoList);
    }

    /// <summary>
    /// The triggers that use the list lose it.
    /// </summary>
    [HttpDelete("{toDoListId}")]
    public async Task<ActionResult> RemoveToDoListAsync([FromRoute] ToDoListId toDoListId, CancellationToken cancellationToken)
    {
        ErrorsList errors = new (16);
        using IRemoveToDoListReporter reporter = _reportersFactory.CreateRemoveToDoListReporter(toDoListId, errors);
        bool result = await _configStorage.TryRemoveToDoListAsync(toDoListId, reporter, cancellationToken);
        // Success answers 204 with no body; false builds the response from the errors reported
        // during removal.
        return result
            ? NoContent()
            : errors.BuildResult();
    }
}
