namespace TelreRex.Enterprise.Domain.Servers.Connection;

/// <summary>
/// Kind of change in a watcher's list; Clear drops every item at once.
/// </summary>
public enum ServersListChangedAction
{
    Add,

    Remove,

    Clear,

    UpdateItem,

    /// <summary>
    /// The names the recorder servers watcher uses for the same kinds.
    /// </summary>
    New = Add,

    Removed = Remove,

    Cleared = Clear,

    Updated = UpdateItem
}
