namespace TelreRex.Enterprise.Domain.Servers.Connection;

/// <summary>
/// Kind of change in a watcher's list; Clear drops every item at once.
/// </summary>
public enum ServersListChangedAction
{
    Add,

    Remove,

    Clear,

    UpdateItem
}
