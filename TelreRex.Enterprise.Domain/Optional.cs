/*
 * Models a three-state value: undefined, explicitly null, or holding a value, so callers can tell
 * an omitted field from one cleared to null. The null and value states both have IsDefined true,
 * and IsNull separates them. The Create overloads turn raw input into a state, mapping null to the
 * null state and input equal to a caller's sentinel to undefined.
 */
using System.Diagnostics.CodeAnalysis;

namespace TelreRex.Enterprise.Domain;

public class Optional<TValue>
{
    private readonly TValue? _value;
    
    /// <summary>
    /// Only CreateNull and CreateUndefined use this, so _value stays default.
    /// </summary>
    private Optional(bool isDefined, bool isNull)
    {
        IsDefined = isDefined;
        IsNull = isNull;
    }

    private Optional(TValue value)
    {
        IsDefined = true;
        
        _value = value;
    }

    public bool IsDefined { get; }

    public bool IsNull { get; }

    /// <summary>
    /// Set to a value or to null: IsDefined.
    /// </summary>
    public bool IsSet => IsDefined;

    /// <summary>
    /// The value when set to one; otherwise default.
    /// </summary>
    public TValue? Value => _value;

    public bool TryGetValue([NotNullWhen(true)] out TValue? value)
    {
        // The null and undefined states fail here, as does a value state holding null.
        if (IsDefined && _value is not null)
        {
            value = _value;

            return true;
        }

        value = default!;

        return false;
    }

    public static Optional<TValue> Create(TValue value)
        => new(value);
    
    public static Optional<TValue> CreateNull()
        => new(true, true);
    
    public static Optional<TValue> CreateUndefined()
        => new(false, false);
    
    /// <summary>
    /// Null is checked before the sentinel. With sentinel "none", "none" gives undefined and "a"
    /// gives a value.
    /// </summary>
    public static Optional<TValue> Create(TValue? value, TValue undefinedConstant)
    {
        if (value is null)
        {
            return Optional<TValue>.CreateNull();
        }

        if (value.Equals(undefinedConstant))
        {
            return Optional<TValue>.CreateUndefined();
        }

        return new(
            value);
    }
    
    public static Optional<TValue> Create<TArg>(TArg? arg, TValue undefinedConstant)
        where TArg : struct, TValue
    {
        if (arg is null)
        {
            return Optional<TValue>.CreateNull();
        }

        if (arg.Equals(undefinedConstant))
        {
            return Optional<TValue>.CreateUndefined();
        }

        return new(arg.Value);
    }
    
    /// <summary>
    /// The conversion runs only when arg is neither null nor the sentinel.
    /// </summary>
    public static Optional<TValue> Create<TArg>(TArg? arg, TArg undefinedConstant, Func<TArg, TValue> conversion)
    {
        if (arg is null)
        {
            return Optional<TValue>.CreateNull();
        }

        if (arg.Equals(undefinedConstant))
        {
            return Optional<TValue>.CreateUndefined();
        }

        return new(
            conversion(arg));
    }
}
