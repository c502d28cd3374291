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
    /// The same kinds under other names: New is Add, Removed is Remove, Cleared is Clear,
    /// Updated is UpdateItem.
    /// </summary>
    New = Add,

    Removed = Remove,

    Cleared = Clear,

    Updated = UpdateItem
}
