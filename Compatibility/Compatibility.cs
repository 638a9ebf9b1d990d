using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TallaLor.Installer.Compatibility;

/// <summary>
/// Thin wrappers over .NET APIs, compiled into every assembly as internal source. Members that need
/// a part's own types live in that part as the rest of these partial classes. The collection and
/// string helpers are plain static methods, because some callers reach them through using static
/// and extension forms would clash with LINQ.
/// </summary>
internal static partial class Runtime
{
    public static string ToHexString(ReadOnlySpan<byte> bytes) => Convert.ToHexString(bytes);
    public static bool Contains<T>(IEnumerable<T> values, T value, IEqualityComparer<T>? comparer = null) => values.Contains(value, comparer);
    public static string[] Split(string value, char separator) => value.Split(separator);
    public static string[] Split(string value, char separator, StringSplitOptions options) => value.Split(separator, options);
    public static bool EndsWith(string value, char c) => value.EndsWith(c);
    public static string TrimEnd(string value, char c) => value.TrimEnd(c);
    public static string TrimEndingDirectorySeparator(string path) => Path.TrimEndingDirectorySeparator(path);
    public static string Concat(ReadOnlySpan<char> first, ReadOnlySpan<char> second) => string.Concat(first, second);
    public static ReadOnlySpan<char> AsSpan(string value) => value.AsSpan();
    public static ReadOnlySpan<char> SingleSpan(ref char value) => new(ref value);
    public static bool IsAsciiLetterOrDigit(char c) => char.IsAsciiLetterOrDigit(c);
    public static bool IsFinite(double value) => double.IsFinite(value);
    public static double Clamp(double value, double min, double max) => Math.Clamp(value, min, max);
    public static long Clamp(long value, long min, long max) => Math.Clamp(value, min, max);
    public static TimeSpan FromSeconds(double seconds) => TimeSpan.FromSeconds(seconds);
    public static TimeSpan FromMilliseconds(double milliseconds) => TimeSpan.FromMilliseconds(milliseconds);
    public static TimeSpan FromHours(double hours) => TimeSpan.FromHours(hours);

    /// <summary>Returns a mutable copy of the source.</summary>
    public static Dictionary<TKey, TValue> Dictionary<TKey, TValue>(IReadOnlyDictionary<TKey, TValue> source) where TKey : notnull => new(source);
    public static bool SetContains<T>(ISet<T> set, T value) => set.Contains(value);
    public static IEnumerable<T> DistinctBy<T, TKey>(IEnumerable<T> source, Func<T, TKey> key) => Enumerable.DistinctBy(source, key);
    public static TValue? GetValueOrDefault<TKey, TValue>(IReadOnlyDictionary<TKey, TValue> dictionary, TKey key) => dictionary.GetValueOrDefault(key);
    public static bool Remove<TKey, TValue>(Dictionary<TKey, TValue> dictionary, TKey key, out TValue value) where TKey : notnull => dictionary.Remove(key, out value!);

    public static void Move(string source, string destination, bool overwrite) => File.Move(source, destination, overwrite);

    /// <summary>
    /// A stream that hides, rather than overrides, the span writes is reached through
    /// IMemoryWriteStream, so its own span path runs instead of Stream's array fallback.
    /// </summary>
    public static void Write(Stream stream, ReadOnlySpan<byte> buffer)
    {
        if (stream is IMemoryWriteStream memory) memory.Write(buffer);
        else stream.Write(buffer);
    }

    public static ValueTask WriteAsync(Stream stream, ReadOnlyMemory<byte> buffer, CancellationToken ct) =>
        stream is IMemoryWriteStream memory ? memory.WriteAsync(buffer, ct) : stream.WriteAsync(buffer, ct);

    public static ValueTask<int> ReadAsync(Stream stream, Memory<byte> buffer, CancellationToken ct) => stream.ReadAsync(buffer, ct);
    public static Task<Stream> ReadAsStreamAsync(HttpContent content, CancellationToken ct) => content.ReadAsStreamAsync(ct);
    public static ValueTask DisposeAsync(Stream stream) => stream.DisposeAsync();
    public static Task Delay(TimeSpan delay, CancellationToken ct) => Task.Delay(delay, ct);
    public static CancellationTokenSource CreateLinkedTokenSource(this CancellationToken token) => CancellationTokenSource.CreateLinkedTokenSource(token);
    public static Task WaitForExitAsync(Process process, CancellationToken ct) => process.WaitForExitAsync(ct);

    /// <summary>Waits at most the timeout and returns either way; it never throws on timeout.</summary>
    public static Task WaitAsync(Task task, TimeSpan timeout) => Task.WhenAny(task, Task.Delay(timeout));
}

/// <summary>Lets Runtime.Write and WriteAsync reach span writes that a stream declares without overriding.</summary>
internal interface IMemoryWriteStream
{
    void Write(ReadOnlySpan<byte> buffer);
    ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default);
}

internal enum SignatureFormat { IeeeP1363 }

/// <summary>Hashing is SHA-256; signatures use the fixed-size IEEE P1363 r||s form.</summary>
internal static partial class Cryptography
{
    public const int CopyBufferSize = 81920;
    public static byte[] HashData(ReadOnlySpan<byte> data) => SHA256.HashData(data);
    public static byte[] HashData(Stream data) => SHA256.HashData(data);
    public static ValueTask<byte[]> HashDataAsync(Stream data, CancellationToken ct) => SHA256.HashDataAsync(data, ct);
    public static void AppendData(IncrementalHash hash, ReadOnlySpan<byte> data) => hash.AppendData(data);
    public static ECDsa Create() => ECDsa.Create();
    public static byte[] ExportSubjectPublicKeyInfo(AsymmetricAlgorithm key) => key.ExportSubjectPublicKeyInfo();
    public static string ExportSubjectPublicKeyInfoPem(AsymmetricAlgorithm key) => key.ExportSubjectPublicKeyInfoPem();
    public static void ImportSubjectPublicKeyInfo(AsymmetricAlgorithm key, ReadOnlySpan<byte> spki, out int bytesRead) => key.ImportSubjectPublicKeyInfo(spki, out bytesRead);
    public static byte[] ExportPkcs8PrivateKey(AsymmetricAlgorithm key) => key.ExportPkcs8PrivateKey();
    public static void ImportPkcs8PrivateKey(AsymmetricAlgorithm key, ReadOnlySpan<byte> pkcs8, out int bytesRead) => key.ImportPkcs8PrivateKey(pkcs8, out bytesRead);
    public static ECParameters ExportParameters(ECDsa key, bool includePrivate) => key.ExportParameters(includePrivate);
    public static byte[] SignData(ECDsa key, byte[] data, HashAlgorithmName hash, SignatureFormat format) => key.SignData(data, hash, Format(format));
    public static bool VerifyData(ECDsa key, byte[] data, byte[] signature, HashAlgorithmName hash, SignatureFormat format) => key.VerifyData(data, signature, hash, Format(format));
    public static void ZeroMemory(Span<byte> buffer) => CryptographicOperations.ZeroMemory(buffer);
    public static X509Certificate2 LoadCertificate(byte[] data) => X509CertificateLoader.LoadCertificate(data);
    private static DSASignatureFormat Format(SignatureFormat format) => format switch
    {
        SignatureFormat.IeeeP1363 => DSASignatureFormat.IeeeP1363FixedFieldConcatenation,
        _ => throw new ArgumentOutOfRangeException(nameof(format))
    };
}

/// <summary>A task source without a result value.</summary>
internal sealed class CompletionSource(TaskCreationOptions options)
{
    private readonly TaskCompletionSource source = new(options);
    public Task Task => source.Task;
    public bool TrySetResult() => source.TrySetResult();
    public bool TrySetException(Exception exception) => source.TrySetException(exception);
}

/// <summary>A message handler with the connection settings the transports set; it forwards to SocketsHttpHandler.</summary>
internal sealed class LegacyHttpHandler() : DelegatingHandler(new SocketsHttpHandler())
{
    private SocketsHttpHandler Sockets => (SocketsHttpHandler)InnerHandler!;
    public bool AllowAutoRedirect { get => Sockets.AllowAutoRedirect; set => Sockets.AllowAutoRedirect = value; }
    public DecompressionMethods AutomaticDecompression { get => Sockets.AutomaticDecompression; set => Sockets.AutomaticDecompression = value; }
    public TimeSpan ConnectTimeout { get => Sockets.ConnectTimeout; set => Sockets.ConnectTimeout = value; }
}
