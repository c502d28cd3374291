using System.Diagnostics.CodeAnalysis;
using TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Domain.Infrastructure;

/// <summary>
/// Password hashing and encryption through the hardware key; each Try method returns false on
/// failure and reports the cause.
/// </summary>
public interface IGuardantService
{
    /// <summary>
    /// A true return means only that verification ran; whether the password matched comes
    /// separately in isMatch.
    /// </summary>
    bool TryVerifyPassword(string password, Hash passwordHash, 
        IGuardantDecodeErrorReporter reporter, out bool isMatch);
        
    /// <summary>
    /// The hash is non-null whenever this returns true.
    /// </summary>
    bool TryCalcPasswordHash(string password, IGuardantDecodeErrorReporter reporter,
        [NotNullWhen(true)]out Hash? hash);

    /// <summary>
    /// The method is optional; passing null leaves the choice to the implementation.
    /// </summary>
    bool TryEncodeString(string input, IV iv, IGuardantErrorReporter reporter,
        [NotNullWhen(true)]out EncryptedValue<string>? result, EncryptMethod? method = null);

    bool TryEncode(byte[] buffer, IV iv, IGuardantErrorReporter reporter, [NotNullWhen(true)]out EncryptedValue<byte[]>? result,
        EncryptMethod? method = null);

    /// <summary>
    /// Decoding takes the same IV used at encoding, and a decode reporter, because stored data may
    /// show a demo or key mode or an unknown method.
    /// </summary>
    bool TryDecodeString(EncryptedValue<string> input, IV iv, IGuardantDecodeErrorReporter reporter,
        [NotNullWhen(true)]out string? result);

    bool TryDecode(EncryptedValue<byte[]> buffer, IV iv, IGuardantDecodeErrorReporter reporter,
        [NotNullWhen(true)] out byte[]? result);

    /// <summary>
    /// This has no Try form, so failures go only to the reporter.
    /// </summary>
    IV GetRandomIV(IGuardantErrorReporter reporter);

    /// <summary>
    /// Encrypts with a new random IV, given back with the value; false when that fails (nothing is
    /// reported).
    /// </summary>
    bool TryEncryptString(string input, [NotNullWhen(true)] out EncryptedValue<string>? result, out IV iv);

    /// <summary>
    /// Throwing forms: a failure raises an exception instead of being reported. An empty IV
    /// stands for the fixed one that Encrypt(input) uses.
    /// </summary>
    EncryptedValue<string> EncodeString(string input, IV iv);

    EncryptedValue<byte[]> Encode(byte[] buffer, IV iv);

    string Decode(EncryptedValue<string> input, IV iv);

    /// <summary>
    /// Encrypts with the fixed (non-random) IV, which is stored as an empty one.
    /// </summary>
    EncryptedValue<string> Encrypt(string input);

    /// <summary>
    /// Encrypts with iv, which randomIV tells was made at random rather than fixed.
    /// </summary>
    EncryptedValue<string> Encrypt(string input, IV iv, bool randomIV);
}
