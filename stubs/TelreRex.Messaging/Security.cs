// Stand-in for the TelreRex.Messaging library (the video servers' protocol, not served on NuGet):
// the local users a video server announced, and the signing used to prove a server's key.
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace TelreRex.Messaging;

public sealed class ServerSecurity(SecurityUsers users)
{
    public SecurityUsers Users { get; } = users;
}

public sealed class SecurityUsers(IReadOnlyList<SecurityUser> users)
{
    public IReadOnlyList<SecurityUser> All { get; } = users;

    public bool TryGetUserById(int id, [NotNullWhen(true)] out SecurityUser? user, out string? error)
    {
        user = All.FirstOrDefault(u => u.Id == id);
        error = user == null ? $"User {id} not found" : null;
        return user != null;
    }
}

public sealed record SecurityUser(int Id, string Login);

/// <summary>
/// ECDSA P-256 over SHA-256; public keys travel as uncompressed points (0x04 | X | Y, 65 bytes).
/// </summary>
public static class Signatures
{
    public static byte[] ExportPublicKey(ECDsa key)
    {
        var p = key.ExportParameters(false).Q;
        return [0x04, .. p.X!, .. p.Y!];
    }

    public static byte[] Sign(ECDsa key, byte[] data) => key.SignData(data, HashAlgorithmName.SHA256);

    public static bool Verify(byte[] publicKey, byte[] data, byte[] signature)
    {
        if (publicKey.Length != 65 || publicKey[0] != 0x04)
            return false;

        using var key = ECDsa.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = publicKey[1..33], Y = publicKey[33..65] },
        });
        return key.VerifyData(data, signature, HashAlgorithmName.SHA256);
    }
}
