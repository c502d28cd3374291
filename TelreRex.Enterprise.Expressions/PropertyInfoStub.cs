/*
 * Stands in for a property read from JSON, holding only a path name and a type. It reports itself
 * readable, not writable, unindexed, without attributes and without a declaring type, so
 * reflection-based code that inspects it finds a plain read-only property. Reading or writing its
 * value throws ExpressionsException.
 */
using System.Globalization;
using System.Reflection;

namespace TelreRex.Enterprise.Expressions;

/// <summary>
/// A property known only by its path and type, read from JSON before the type that holds it is
/// known; <see cref="ExpressionsChecker"/> rebinds it to the real property chain of the args.
/// </summary>
internal sealed class PropertyInfoStub : PropertyInfo
{
    /// <summary>
    /// Points at a real static method, so GetGetMethod and GetAccessors return a usable MethodInfo
    /// rather than null; nameof keeps the lookup in step with NoValue's name, and the ! relies on
    /// that.
    /// </summary>
    private static readonly MethodInfo Getter = typeof(PropertyInfoStub)
        .GetMethod(nameof(NoValue), BindingFlags.NonPublic | BindingFlags.Static)!;

    public PropertyInfoStub(string name, Type propertyType)
    {
        Name = name;
        PropertyType = propertyType;
    }

    public override string Name { get; }

    public override Type PropertyType { get; }

    public override PropertyAttributes Attributes => PropertyAttributes.None;

    public override bool CanRead => true;

    public override bool CanWrite => false;

    public override Type? DeclaringType => null;

    public override Type? ReflectedType => null;

    public override MethodInfo[] GetAccessors(bool nonPublic) => new[] { Getter };

    public override MethodInfo? GetGetMethod(bool nonPublic) => Getter;

    public override MethodInfo? GetSetMethod(bool nonPublic) => null;

    public override ParameterInfo[] GetIndexParameters() => Array.Empty<ParameterInfo>();

    /// <summary>
    /// Throws instead of returning, so an unbound stub never yields a value.
    /// </summary>
    public override object? GetValue(object? obj, BindingFlags invokeAttr, Binder? binder, object?[]? index, CultureInfo? culture) =>
        throw new ExpressionsException($"Property '{Name}' is not bound");

    public override void SetValue(object? obj, object? value, BindingFlags invokeAttr, Binder? binder, object?[]? index, CultureInfo? culture) =>
        throw new ExpressionsException($"Property '{Name}' is not bound");

    public override object[] GetCustomAttributes(bool inherit) => Array.Empty<object>();

    public override object[] GetCustomAttributes(Type attributeType, bool inherit) => Array.Empty<object>();

    public override bool IsDefined(Type attributeType, bool inherit) => false;

    private static object? NoValue() => null;
}
