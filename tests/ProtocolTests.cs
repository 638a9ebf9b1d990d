/*
 * Checks the update protocol: signing and verifying the latest-release pointer, the rules a
 * release manifest must pass, the relative-path rules and strict JSON reading. Raw, File and
 * Manifest build well-formed entries whose hashes and lengths come from real bytes, so each case
 * changes one field to break one rule. Total sets the payload's installed byte count, which the
 * manifest's file lengths must add up to.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TallaLor.Engine.Core.Protocol;

namespace TallaLor.Tests;

public class ProtocolTests
{
    static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    const string ReleaseId = "0123456789abcdef0123456789abcdef";
    /// <summary>
    /// The 64-character hash and the byte count here only need the right shape; Total replaces the
    /// count for each case.
    /// </summary>
    static readonly LatestPayload Payload = new(1, ReleaseId, "releases/" + ReleaseId + "/manifest.json", new string('a', 64), 5);

    /// <summary>
    /// A raw block stores the bytes unchanged, so its stored and raw hash and length are the same.
    /// </summary>
    static BlockRef Raw(byte[] bytes) => new(Hash(bytes), bytes.Length, Hash(bytes), bytes.Length, "raw", "/objects/" + Hash(bytes));
    static FileEntry File(string path, byte[] bytes) => new(path, bytes.Length, Hash(bytes), [Raw(bytes)]);
    static ReleaseManifest Manifest(params FileEntry[] files) => new(1, ReleaseId, DateTimeOffset.UnixEpoch, ManifestValidator.EntryPoint, ["data"], files);
    static readonly FileEntry Launcher = File(ManifestValidator.EntryPoint, "abc"u8.ToArray());
    static LatestPayload Total(long bytes) => Payload with { InstalledBytes = bytes };

    static ErrorCode Code(Action action) => Assert.Throws<InstallerEngineException>(action).Code;

    [Fact]
    public void A_signed_pointer_verifies_to_the_same_payload()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var envelope = LatestSigner.Sign(Payload, key);
        Assert.Equal(Payload, LatestSigner.Verify(envelope, key.ExportSubjectPublicKeyInfo()));
    }

    [Fact]
    public void Verify_refuses_every_tampered_pointer_as_InvalidSignature()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var p384 = ECDsa.Create(ECCurve.NamedCurves.nistP384);
        var spki = key.ExportSubjectPublicKeyInfo();
        var envelope = LatestSigner.Sign(Payload, key);
        // Re-encodes a payload with a different byte count but keeps the old signature.
        var changed = envelope with { PayloadBase64 = Convert.ToBase64String(ProtocolJson.Write(Payload with { InstalledBytes = 6 })) };
        var otherSpki = other.ExportSubjectPublicKeyInfo();
        var p384Spki = p384.ExportSubjectPublicKeyInfo();
        // Each case gets one thing wrong: a changed payload, the wrong public key, another key's
        // signature under this key id, an uppercase key id, bytes that are not a valid public key,
        // a P-384 key, an invalid base64 signature, or a payload that is not base64.
        var cases = new (SignedLatest Envelope, byte[] Spki)[]
        {
            (changed, spki),
            (envelope, otherSpki),
            (LatestSigner.Sign(Payload, other) with { KeyId = envelope.KeyId }, spki),
            (envelope with { KeyId = envelope.KeyId.ToUpperInvariant() }, spki),
            (envelope with { KeyId = Hash(spki.Append((byte)0).ToArray()) }, spki.Append((byte)0).ToArray()),
            (envelope with { KeyId = Hash(p384Spki) }, p384Spki),
            (envelope with { SignatureBase64 = "!" + envelope.SignatureBase64[1..] }, spki),
            (envelope with { PayloadBase64 = "%%%%" }, spki),
        };
        foreach (var (bad, badSpki) in cases)
            Assert.Equal(ErrorCode.InvalidSignature, Code(() => LatestSigner.Verify(bad, badSpki)));
        // Signing with a P-384 key throws, so only P-256 keys can sign.
        Assert.Throws<InstallerEngineException>(() => LatestSigner.Sign(Payload, p384));
    }

    [Fact]
    public void A_valid_manifest_passes_and_each_broken_rule_is_refused()
    {
        var data = File("data/a.bin", "hello"u8.ToArray());
        // Launcher is 3 bytes and b.bin is 2, so the payload total is 5.
        ManifestValidator.Validate(Manifest(Launcher, File("data/b.bin", "xy"u8.ToArray())), Total(5));
        // Each manifest breaks one rule: a path equal to another when case is ignored, a file
        // where the data directory is, a file also used as a directory, a length that doesn't
        // match the bytes, a total off by one (3 + 5 = 8, not 9), no launcher, a raw block whose
        // raw hash differs, codec br on identical data, an unknown codec, and an empty file whose
        // hash is not the hash of zero bytes.
        var releaseErrors = new (ReleaseManifest Manifest, LatestPayload Payload)[]
        {
            (Manifest(Launcher, Launcher with { Path = "TALLALOR LAUNCHER.EXE" }), Total(6)),
            (Manifest(Launcher, data with { Path = "data" }), Total(8)),
            (Manifest(Launcher, data with { Path = "x" }, data with { Path = "x/y" }), Total(13)),
            (Manifest(Launcher, data with { Length = 6 }), Total(9)),
            (Manifest(Launcher, data), Total(9)),
            (Manifest(data), Total(5)),
            (Manifest(Launcher, data with { Blocks = [Raw("hello"u8.ToArray()) with { RawSha256 = new string('b', 64) }] }), Total(8)),
            (Manifest(Launcher, data with { Blocks = [Raw("hello"u8.ToArray()) with { Codec = "br" }] }), Total(8)),
            (Manifest(Launcher, data with { Blocks = [Raw("hello"u8.ToArray()) with { Codec = "zip" }] }), Total(8)),
            (Manifest(Launcher, new FileEntry("empty", 0, new string('c', 64), [])), Total(3)),
        };
        foreach (var (manifest, payload) in releaseErrors)
            Assert.Equal(ErrorCode.InvalidRelease, Code(() => ManifestValidator.Validate(manifest, payload)));
        // An empty file passes with no blocks when its hash is the SHA-256 of zero bytes.
        ManifestValidator.Validate(Manifest(Launcher, new FileEntry("empty", 0, Hash([]), [])), Total(3));
        // A br block may differ in hash and length between its stored and raw forms; a raw block
        // of zero length is refused.
        ManifestValidator.ValidateBlock(new BlockRef(new string('1', 64), 3, new string('2', 64), 9, "br", "/o"));
        Assert.Equal(ErrorCode.InvalidRelease, Code(() => ManifestValidator.ValidateBlock(new BlockRef(new string('1', 64), 0, new string('1', 64), 0, "raw", "/o"))));
    }

    [Fact]
    public void Reserved_names_and_characters_are_refused_as_InvalidPath()
    {
        // Refused paths: empty, a backslash, the reserved install folder, empty or dot segments, a
        // trailing dot or space, a colon, control characters, and device names matched without
        // regard to case, including one with a superscript digit.
        foreach (var path in new[] { "", "a\\b", ".tallalor-install/x", "a//b", "./a", "a/../b", "name.", "name ", "a:b", "tab\t", "nul.txt", "COM1", "lpt¹.log", "Aux" })
            Assert.Equal(ErrorCode.InvalidPath, Code(() => ManifestValidator.ValidateRelativePath(path)));
        // Names that only begin with a device name, or that carry a number beyond 9, are allowed.
        foreach (var path in new[] { "data/COM10", "nullify.txt", "a/b c/d.e", "CONSOLE" })
            ManifestValidator.ValidateRelativePath(path);
        // A bad path inside a manifest surfaces as InvalidPath, not as InvalidRelease.
        Assert.Equal(ErrorCode.InvalidPath, Code(() => ManifestValidator.Validate(Manifest(Launcher, File("bad|name", "x"u8.ToArray())), Total(4))));
    }

    [Fact]
    public void ProtocolJson_refuses_unknown_members_and_null()
    {
        var json = Encoding.UTF8.GetString(ProtocolJson.Write(Payload));
        Assert.Equal(Payload, ProtocolJson.Read<LatestPayload>(Encoding.UTF8.GetBytes(json)));
        // An extra member, a null document and a property name in the wrong case each throw
        // JsonException.
        Assert.Throws<JsonException>(() => ProtocolJson.Read<LatestPayload>(Encoding.UTF8.GetBytes(json.Insert(1, "\"extra\":1,"))));
        Assert.Throws<JsonException>(() => ProtocolJson.Read<LatestPayload>("null"u8));
        Assert.Throws<JsonException>(() => ProtocolJson.Read<LatestPayload>(Encoding.UTF8.GetBytes(json.Replace("releaseId", "ReleaseId"))));
    }
}
