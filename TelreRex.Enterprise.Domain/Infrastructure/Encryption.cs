namespace TelreRex.Enterprise.Domain.Infrastructure;

/// <summary>
/// How a stored value was hashed or encrypted: in software (demo mode, no hardware key) or by the
/// hardware key. Stored as its number.
/// </summary>
public enum EncryptMethod
{
    Demo = 0,

    Key = 1,
}

/// <summary>
/// Initialization vector (salt) of an encrypted value.
/// </summary>
public sealed record IV(byte[] Value)
{
    /// <summary>
    /// The bytes, as the Salt columns keep them.
    /// </summary>
    public static implicit operator byte[](IV iv) => iv.Value;
}

/// <summary>
/// A password hash with the method that made it.
/// </summary>
public readonly record struct Hash(byte[] Value, EncryptMethod EncryptMethod)
{
    public static Hash CreateFromBase64(string base64, EncryptMethod encryptMethod) =>
        new(Convert.FromBase64String(base64), encryptMethod);

    public string ToBase64() => Convert.ToBase64String(Value ?? []);
}

/// <summary>
/// An encrypted value of type T with the method that encrypted it.
/// </summary>
public sealed record EncryptedValue<T>(T Value, EncryptMethod Method)
{
    public EncryptMethod EncryptMethod => Method;
}
