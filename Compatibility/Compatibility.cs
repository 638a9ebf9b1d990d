using System.Security.Cryptography;

namespace TallaLor.Installer.Compatibility;

/// <summary>
/// Thin wrappers over .NET APIs, compiled into every assembly as internal source. Members that need
/// a part's own types live in that part as the rest of these partial classes.
/// </summary>
internal static partial class Runtime
{
    public static string ToHexString(ReadOnlySpan<byte> bytes) => Convert.ToHexString(bytes);
    public static bool Contains<T>(IEnumerable<T> values, T value, IEqualityComparer<T>? comparer = null) => values.Contains(value, comparer);
    public static string[] Split(string value, char separator) => value.Split(separator);
    public static string[] Split(string value, char separator, StringSplitOptions options) => value.Split(separator, options);
    public static bool EndsWith(string value, char c) => value.EndsWith(c);
    public static string TrimEnd(string value, char c) => value.TrimEnd(c);
}

internal enum SignatureFormat { IeeeP1363 }

/// <summary>Hashing is SHA-256; signatures use the fixed-size IEEE P1363 r||s form.</summary>
internal static partial class Cryptography
{
    public static byte[] HashData(ReadOnlySpan<byte> data) => SHA256.HashData(data);
    public static ECDsa Create() => ECDsa.Create();
    public static byte[] ExportSubjectPublicKeyInfo(AsymmetricAlgorithm key) => key.ExportSubjectPublicKeyInfo();
    public static void ImportSubjectPublicKeyInfo(AsymmetricAlgorithm key, ReadOnlySpan<byte> spki, out int bytesRead) => key.ImportSubjectPublicKeyInfo(spki, out bytesRead);
    public static ECParameters ExportParameters(ECDsa key, bool includePrivate) => key.ExportParameters(includePrivate);
    public static byte[] SignData(ECDsa key, byte[] data, HashAlgorithmName hash, SignatureFormat format) => key.SignData(data, hash, Format(format));
    public static bool VerifyData(ECDsa key, byte[] data, byte[] signature, HashAlgorithmName hash, SignatureFormat format) => key.VerifyData(data, signature, hash, Format(format));
    private static DSASignatureFormat Format(SignatureFormat format) => format switch
    {
        SignatureFormat.IeeeP1363 => DSASignatureFormat.IeeeP1363FixedFieldConcatenation,
        _ => throw new ArgumentOutOfRangeException(nameof(format))
    };
}
