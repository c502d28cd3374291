// Stand-in for the WixSharp package (not served here): only the collection extension the setup
// wizard (SetupServerBootsrapGui) calls.
namespace WixSharp;

public static class Extensions
{
    /// <summary>
    /// Runs the action on each item in order and returns the same collection.
    /// </summary>
    public static IEnumerable<T> ForEach<T>(this IEnumerable<T> collection, Action<T> action)
    {
        foreach (var item in collection)
        {
            action(item);
        }

        return collection;
    }
}
