// Stand-in for the Guardant hardware-key library (licence dongle), which can't be had here.
// It answers as with no key attached: demo mode, every licence count 0, licensed features
// reported off (the program's services start on their settings all the same) and the "no key"
// error listed. Hashing and encryption use the demo method, done in software
// (PBKDF2-SHA256 and AES-256-CBC from System.Security.Cryptography). Values made by the key
// (EncryptMethod.Key) can't be read or made without it. An empty IV stands for a fixed one; the
// Try forms report failures, the others throw. Nothing here unlocks a licence.
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;

namespace Guardant;

public sealed class GuardantService : IGuardantService
{
    public const string NoKeyError = "Guardant key not found: no key is attached.";

    private const int IvLength = 16;
    private const int HashLength = 32;
    private const int HashIterations = 10000;

    // The demo method's fixed software secrets: without a key there is nothing else to derive from.
    private static readonly byte[] DemoKey = SHA256.HashData(Encoding.UTF8.GetBytes("Guardant demo mode key"));
    private static readonly byte[] DemoSalt = SHA256.HashData(Encoding.UTF8.GetBytes("Guardant demo mode salt"));

    private GuardantService()
    {
    }

    public static GuardantService Instance { get; } = new();

    // No key is ever attached to the stand-in: demo mode, no licences.

    /// <summary>Demo mode: true while no key is attached.</summary>
    public bool IsDemo => true;

    public uint AuthLicensesCachedValue => 0;

    public uint ChannelReservingLicensesCachedValue => 0;

    public bool UserActionsLoggingCachedValue => false;

    public bool EventConfirmationCachedValue => false;

    /// <summary>Errors of the last key check.</summary>
    public IReadOnlyList<string> Errors { get; } = new[] { NoKeyError };

    /// <summary>Looks for the key again: there is none, so the licence limits stay 0.</summary>
    public void UpdateLicenseMaxNum(IGuardantErrorReporter reporter) => reporter.GuardantError(NoKeyError);

    /// <summary>Random bytes; without a key they come from the software generator.</summary>
    public byte[] GetRandomBytes(int count, IGuardantErrorReporter reporter) => RandomNumberGenerator.GetBytes(count);

    public IV GetRandomIV(IGuardantErrorReporter reporter) => new(RandomNumberGenerator.GetBytes(IvLength));

    public bool TryCalcPasswordHash(string password, IGuardantDecodeErrorReporter reporter, [NotNullWhen(true)] out Hash? hash)
    {
        hash = new Hash(DemoHash(password), EncryptMethod.Demo);
        return true;
    }

    public bool TryVerifyPassword(string password, Hash passwordHash, IGuardantDecodeErrorReporter reporter, out bool isMatch)
    {
        isMatch = false;
        if (!CanRead(passwordHash.EncryptMethod, reporter)) return false;
        isMatch = CryptographicOperations.FixedTimeEquals(DemoHash(password), passwordHash.Value ?? []);
        return true;
    }

    public bool TryEncodeString(string input, IV iv, IGuardantErrorReporter reporter,
        [NotNullWhen(true)] out EncryptedValue<string>? result, EncryptMethod? method = null)
    {
        result = null;
        if (!TryEncrypt(Encoding.UTF8.GetBytes(input), iv, reporter, method, out var encrypted)) return false;
        result = new EncryptedValue<string>(Convert.ToBase64String(encrypted), EncryptMethod.Demo);
        return true;
    }

    public bool TryEncode(byte[] buffer, IV iv, IGuardantErrorReporter reporter,
        [NotNullWhen(true)] out EncryptedValue<byte[]>? result, EncryptMethod? method = null)
    {
        result = null;
        if (!TryEncrypt(buffer, iv, reporter, method, out var encrypted)) return false;
        result = new EncryptedValue<byte[]>(encrypted, EncryptMethod.Demo);
        return true;
    }

    public bool TryDecodeString(EncryptedValue<string> input, IV iv, IGuardantDecodeErrorReporter reporter,
        [NotNullWhen(true)] out string? result)
    {
        result = null;
        byte[] encrypted;
        try
        {
            encrypted = Convert.FromBase64String(input.Value);
        }
        catch (FormatException e)
        {
            reporter.GuardantError(e.Message);
            return false;
        }

        if (!TryDecrypt(encrypted, input.Method, iv, reporter, out var plain)) return false;
        result = Encoding.UTF8.GetString(plain);
        return true;
    }

    public bool TryDecode(EncryptedValue<byte[]> buffer, IV iv, IGuardantDecodeErrorReporter reporter,
        [NotNullWhen(true)] out byte[]? result) =>
        TryDecrypt(buffer.Value, buffer.Method, iv, reporter, out result);

    public bool TryEncryptString(string input, [NotNullWhen(true)] out EncryptedValue<string>? result, out IV iv)
    {
        iv = GetRandomIV(Throwing.Reporter);
        return TryEncodeString(input, iv, Throwing.Reporter, out result);
    }

    public EncryptedValue<string> EncodeString(string input, IV iv) =>
        TryEncodeString(input, iv, Throwing.Reporter, out var result) ? result : throw Throwing.Failed();

    public EncryptedValue<byte[]> Encode(byte[] buffer, IV iv) =>
        TryEncode(buffer, iv, Throwing.Reporter, out var result) ? result : throw Throwing.Failed();

    public string Decode(EncryptedValue<string> input, IV iv) =>
        TryDecodeString(input, iv, Throwing.Reporter, out var result) ? result : throw Throwing.Failed();

    public EncryptedValue<string> Encrypt(string input) => EncodeString(input, new IV([]));

    public EncryptedValue<string> Encrypt(string input, IV iv, bool randomIV) => EncodeString(input, iv);

    private static byte[] DemoHash(string password) =>
        Rfc2898DeriveBytes.Pbkdf2(password, DemoSalt, HashIterations, HashAlgorithmName.SHA256, HashLength);

    private static bool TryEncrypt(byte[] plain, IV iv, IGuardantErrorReporter reporter, EncryptMethod? method,
        [NotNullWhen(true)] out byte[]? encrypted)
    {
        encrypted = null;
        if (method is EncryptMethod.Key)
        {
            reporter.GuardantError(NoKeyError);
            return false;
        }
        if (method is not null and not EncryptMethod.Demo)
        {
            reporter.GuardantError($"Unknown encrypt method {(int)method}.");
            return false;
        }
        if (!IsValid(ref iv, reporter)) return false;

        using var aes = Aes.Create();
        aes.Key = DemoKey;
        encrypted = aes.EncryptCbc(plain, iv.Value);
        return true;
    }

    private static bool TryDecrypt(byte[] encrypted, EncryptMethod method, IV iv, IGuardantDecodeErrorReporter reporter,
        [NotNullWhen(true)] out byte[]? plain)
    {
        plain = null;
        if (!CanRead(method, reporter) || !IsValid(ref iv, reporter)) return false;
        try
        {
            using var aes = Aes.Create();
            aes.Key = DemoKey;
            plain = aes.DecryptCbc(encrypted ?? [], iv.Value);
            return true;
        }
        catch (CryptographicException e)
        {
            reporter.GuardantError(e.Message);
            return false;
        }
    }

    private static bool CanRead(EncryptMethod method, IGuardantDecodeErrorReporter reporter)
    {
        switch (method)
        {
            case EncryptMethod.Demo:
                return true;
            case EncryptMethod.Key:
                // Made by a key; without one it can't be read.
                reporter.KeyModeDataDetected();
                return false;
            default:
                reporter.UnknownEncodeMethod((int)method);
                return false;
        }
    }

    // The fixed IV, stored as an empty one.
    private static readonly IV FixedIV = new(new byte[IvLength]);

    private static bool IsValid(ref IV iv, IGuardantErrorReporter reporter)
    {
        if (iv?.Value is null or { Length: 0 }) iv = FixedIV;
        if (iv.Value is { Length: IvLength }) return true;
        reporter.GuardantError($"The initialization vector must be {IvLength} bytes long.");
        return false;
    }

    /// <summary>
    /// The reporter of the throwing forms: it keeps the last error for the exception they raise.
    /// </summary>
    private sealed class Throwing : IGuardantDecodeErrorReporter
    {
        [ThreadStatic] private static string? _lastError;

        public static Throwing Reporter { get; } = new();

        public static CryptographicException Failed() => new(_lastError);

        public void GuardantError(string error) => _lastError = error;

        public void DemoModeDataDetected() => _lastError = "Demo mode data detected.";

        public void KeyModeDataDetected() => _lastError = NoKeyError;

        public void UnknownEncodeMethod(int methodCode) => _lastError = $"Unknown encrypt method {methodCode}.";

        public void OperationCanceled() => _lastError = "Operation canceled.";

        public void UnknownError(Exception ex) => _lastError = ex.Message;

        public void NotImplemented(string operationDescription = "") => _lastError = $"{operationDescription} is not implemented.";

        public void UnsupportedType(Type type) => _lastError = $"Unsupported type {type}.";

        public void UnsupportedEnumValue(object value) => _lastError = $"Unsupported value {value}.";

        public void Dispose()
        {
        }
    }
}
