namespace TelreRex.Enterprise.Storage;

/// <summary>
/// Applies one requested property change: a null request keeps the current value, and a value
/// that differs from the current one sets changed.
/// </summary>
internal static class MethodsHelper
{
    public static string ChangedOrNotValueMethod(ref bool changed, string current, string? requested) =>
        ChangedOrNotNullableValueMethod(ref changed, current, requested)!;

    public static string? ChangedOrNotNullableValueMethod(ref bool changed, string? current, string? requested)
    {
        if (requested is null || requested == current)
            return current;

        changed = true;
        return requested;
    }

    public static bool ChangedOrNotValueMethod(ref bool changed, bool current, bool? requested)
    {
        if (requested is null || requested == current)
            return current;

        changed = true;
        return requested.Value;
    }
}
