/*
 * Resolves the type at the end of a dot-separated property path, starting from TArgs and walking
 * public properties by reflection. Each type's property list is read once into a cache that the
 * caller supplies.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;

namespace TelreRex.Enterprise.Expressions.TypeResolvers;

public class EventArgsTypeResolver<TArgs> : ITypeResolver
    where TArgs : IEventArgs
{
    private ConcurrentDictionary<Type, PropertyInfo[]> _cache;

    public EventArgsTypeResolver(ConcurrentDictionary<Type, PropertyInfo[]> cache)
    {
        _cache = cache;
    }

    public Type? TryDetectPropertyType(string propertyName)
    {
        string[] names = propertyName.Split('.').ToArray();

        var properties = _cache.GetOrAdd(typeof(TArgs), type => type.GetProperties());

        return TryDetectPropertyType(names, properties);
    }

    /// <summary>
    /// Compares only the first segment (case-sensitive) and recurses on the rest. For "A.B" it
    /// finds A, then looks up B on A's type. An unknown or empty segment yields null.
    /// </summary>
    private Type? TryDetectPropertyType(ArraySegment<string> names, PropertyInfo[] properties)
    {
        if (names.Count == 0)
            return null;

        foreach (PropertyInfo propertyInfo in properties)
        {
            if (names[0] == propertyInfo.Name)
            {
                if (names.Count <= 1)
                    return propertyInfo.PropertyType;
                return TryDetectPropertyType(names[1..], _cache.GetOrAdd(propertyInfo.PropertyType, type => type.GetProperties()));
            }
        }

        return null;
    }
}
