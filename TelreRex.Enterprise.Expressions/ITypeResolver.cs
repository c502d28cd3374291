namespace TelreRex.Enterprise.Expressions;

/// <summary>
/// Gives the type of a property path (such as "A.B") of the object an expression is checked against.
/// </summary>
public interface ITypeResolver
{
    Type? TryDetectPropertyType(string propertyName);
}
