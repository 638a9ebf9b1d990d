/*
 * Runs the download engine against a loopback HTTP host. It covers release resolution with
 * signature and manifest checks, block download with caching, resume and retry, verified decoding
 * of raw and Brotli blocks, and the migration policy's parsing and acceptance rules. The
 * constructor publishes a signed release on a fresh Host for each test, with one raw block of
 * random bytes and one Brotli block of repetitive text. Resolver and Downloader point at that
 * host. Host records every request, so the tests can assert how many requests were made, with
 * which paths and Range headers, alongside the errors raised.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using TallaLor.Engine.Core.Protocol;
using TallaLor.Engine.Installation;
using TallaLor.Installer.Migration;

namespace TallaLor.Tests;

public sealed class EngineTests : IDisposable
{
    /// <summary>A loopback HTTP host: serves Files by path unless Answer is set, and records each request's path and Range.</summary>
    sealed class Host : IDisposable
    {
        readonly HttpListener listener = new();
        public readonly Uri Base;
        public readonly Dictionary<string, byte[]> Files = [];
        public readonly List<(string Path, string? Range)> Seen = [];
        public Func<HttpListenerContext, byte[]?>? Answer;

        public Host()
        {
            // Port 0 lets the system pick a free port, which is read back and then handed to the
            // HTTP listener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Base = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
            probe.Stop();
            listener.Prefixes.Add(Base.ToString());
            listener.Start();
            // The serve loop runs in the background for the host's lifetime.
            _ = Task.Run(Loop);
        }

        async Task Loop()
        {
            while (true)
            {
                HttpListenerContext context;
                // Closing the listener makes GetContextAsync throw, which ends the loop.
                try { context = await listener.GetContextAsync(); } catch { return; }
                var path = context.Request.Url!.AbsolutePath;
                // Recorded before Answer runs, so an Answer can base its reply on how many
                // requests came before it.
                lock (Seen) Seen.Add((path, context.Request.Headers["Range"]));
                // An Answer that returns null falls back to Files, and a path missing from Files
                // gets an empty 404.
                var body = Answer?.Invoke(context) ?? (Files.TryGetValue(path, out var file) ? file : Status(context, 404));
                // A length is set only when the response is not chunked, which lets a case send a
                // body with no declared length.
                if (!context.Response.SendChunked) context.Response.ContentLength64 = body.Length;
                // A failed write aborts that connection instead of ending the loop.
                try { await context.Response.OutputStream.WriteAsync(body); context.Response.Close(); } catch (Exception) { context.Response.Abort(); }
            }
        }

        public void Dispose() => listener.Close();
    }

    /// <summary>
    /// Sets the status and headers and returns an empty body. It can serve as a whole answer, or be
    /// called first and followed by a body of the caller's own.
    /// </summary>
    static byte[] Status(HttpListenerContext context, int status, params (string Name, string Value)[] headers)
    {
        context.Response.StatusCode = status;
        foreach (var (name, value) in headers) context.Response.AddHeader(name, value);
        return [];
    }

    /// <summary>
    /// Lowercase hex SHA-256, the form used for block hashes and object paths here.
    /// </summary>
    static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    static byte[] Brotli(byte[] raw)
    {
        using var output = new MemoryStream();
        using (var brotli = new BrotliStream(output, CompressionLevel.Optimal)) brotli.Write(raw);
        return output.ToArray();
    }

    /// <summary>
    /// Random bytes do not compress, so this block is stored raw, with equal stored and decoded
    /// hashes.
    /// </summary>
    static readonly byte[] RawBytes = RandomNumberGenerator.GetBytes(3000);
    /// <summary>
    /// 4000 lines cycling through 97 texts compress well under Brotli.
    /// </summary>
    static readonly byte[] Text = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Range(0, 4000).Select(i => $"line {i % 97}\n")));
    static readonly byte[] BrStored = Brotli(Text);
    /// <summary>
    /// A block reference gives the stored object's hash and length, then the decoded hash and
    /// length, the encoding and the object path, which here is built from the stored hash.
    /// </summary>
    static readonly BlockRef RawBlock = new(Hash(RawBytes), RawBytes.Length, Hash(RawBytes), RawBytes.Length, "raw", "/objects/" + Hash(RawBytes));
    static readonly BlockRef BrBlock = new(Hash(BrStored), BrStored.Length, Hash(Text), Text.Length, "br", "/objects/" + Hash(BrStored));

    readonly Host host = new();
    readonly string cache = Directory.CreateTempSubdirectory("tallalor-engine-").FullName;
    readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// No redirects, no proxy and no automatic decompression, so Brotli objects reach the engine
    /// exactly as stored.
    /// </summary>
    readonly HttpClient client = new(new SocketsHttpHandler { AllowAutoRedirect = false, UseProxy = false, AutomaticDecompression = DecompressionMethods.None });
    readonly LatestPayload payload;
    readonly byte[] manifestBytes;

    /// <summary>Publishes a signed release of two files, one raw and one Brotli block, on the host.</summary>
    public EngineTests()
    {
        // A fresh release id per instance gives each test its own manifest path.
        var id = Guid.NewGuid().ToString("N");
        var manifest = new ReleaseManifest(1, id, DateTimeOffset.UnixEpoch, ManifestValidator.EntryPoint, ["data"],
        [
            new FileEntry(ManifestValidator.EntryPoint, RawBytes.Length, Hash(RawBytes), [RawBlock]),
            new FileEntry("data/lines.txt", Text.Length, Hash(Text), [BrBlock]),
        ]);
        manifestBytes = ProtocolJson.Write(manifest);
        // The payload pins the manifest by path and hash and declares the raw size of both files
        // together: 3000 bytes plus the text length.
        payload = new LatestPayload(1, id, $"releases/{id}/manifest.json", Hash(manifestBytes), RawBytes.Length + Text.Length);
        // Signed with this instance's key, whose public half Resolver trusts.
        host.Files["/latest.json"] = ProtocolJson.Write(LatestSigner.Sign(payload, key));
        host.Files["/" + payload.ManifestPath] = manifestBytes;
        host.Files[RawBlock.ObjectPath] = RawBytes;
        host.Files[BrBlock.ObjectPath] = BrStored;
    }

    public void Dispose()
    {
        host.Dispose();
        client.Dispose();
        key.Dispose();
        Directory.Delete(cache, true);
    }

    /// <summary>
    /// allowLoopbackHttp lets the engine use plain HTTP to the loopback host.
    /// </summary>
    ReleaseResolver Resolver() => new(client, host.Base, key.ExportSubjectPublicKeyInfo(), allowLoopbackHttp: true);
    BlockDownloader Downloader() => new(client, host.Base, allowLoopbackHttp: true);
    /// <summary>
    /// Cache entries are named by the stored object's hash plus an extension; ".part" holds a
    /// download in progress.
    /// </summary>
    string Cached(BlockRef block, string extension = ".bin") => Path.Combine(cache, block.ObjectSha256 + extension);

    [Fact]
    public async Task Resolve_pins_the_signed_release_and_its_manifest()
    {
        var pinned = await Resolver().ResolveAsync(CancellationToken.None);
        Assert.Equal(payload, pinned.Payload);
        Assert.Equal(manifestBytes, pinned.ManifestBytes);
        Assert.Equal([RawBlock, BrBlock], pinned.Manifest.Files!.SelectMany(f => f.Blocks!));
    }

    [Fact]
    public async Task Resolve_refuses_a_changed_manifest_an_oversized_pointer_and_a_foreign_signature()
    {
        using var foreign = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var latest = host.Files["/latest.json"];
        // Each case changes one published file. An appended space changes the manifest's hash, and
        // a signature from another key fails verification.
        var cases = new (Action Publish, ErrorCode Code)[]
        {
            (() => host.Files["/" + payload.ManifestPath] = [.. manifestBytes, (byte)' '], ErrorCode.InvalidRelease),
            // Sent without a length and padded with JSON whitespace, so only the read cap can refuse it.
            (() => host.Answer = c =>
            {
                if (c.Request.Url!.AbsolutePath != "/latest.json") return null;
                c.Response.SendChunked = true;
                return [.. latest, .. Enumerable.Repeat((byte)' ', 1 << 20)];
            }, ErrorCode.InvalidRelease),
            (() => host.Files["/latest.json"] = ProtocolJson.Write(LatestSigner.Sign(payload, foreign)), ErrorCode.InvalidSignature),
        };
        foreach (var (publish, code) in cases)
        {
            (host.Files["/latest.json"], host.Files["/" + payload.ManifestPath], host.Answer) = (latest, manifestBytes, null);
            publish();
            var error = await Assert.ThrowsAsync<InstallerEngineException>(() => Resolver().ResolveAsync(CancellationToken.None));
            Assert.Equal(code, error.Code);
        }
    }

    [Fact]
    public async Task Download_fetches_raw_and_brotli_blocks_once_into_the_cache()
    {
        foreach (var (block, stored) in new[] { (RawBlock, RawBytes), (BrBlock, BrStored) })
        {
            // The returned name is relative to the cache folder, and no ".part" file remains after
            // the rename.
            Assert.Equal(block.ObjectSha256 + ".bin", await Downloader().DownloadAsync(block, cache, null, CancellationToken.None));
            Assert.Equal(stored, File.ReadAllBytes(Cached(block)));
            Assert.False(File.Exists(Cached(block, ".part")));
        }
        // A cached block is served from disk, so the host sees only the first two downloads.
        await Downloader().DownloadAsync(RawBlock, cache, null, CancellationToken.None);
        Assert.Equal([RawBlock.ObjectPath, BrBlock.ObjectPath], host.Seen.Select(s => s.Path));
    }

    [Fact]
    public async Task Download_resumes_a_partial_block_with_a_matching_range()
    {
        // The first 1000 bytes are already on disk, so the engine asks only for bytes 1000 through
        // 2999.
        File.WriteAllBytes(Cached(RawBlock, ".part"), RawBytes[..1000]);
        host.Answer = c => { Status(c, 206, ("Content-Range", "bytes 1000-2999/3000")); return RawBytes[1000..]; };
        await Downloader().DownloadAsync(RawBlock, cache, null, CancellationToken.None);
        Assert.Equal((RawBlock.ObjectPath, "bytes=1000-2999"), Assert.Single(host.Seen));
        Assert.Equal(RawBytes, File.ReadAllBytes(Cached(RawBlock)));
        // A complete partial file left before its rename is taken without a request.
        host.Seen.Clear();
        File.Delete(Cached(RawBlock));
        File.WriteAllBytes(Cached(RawBlock, ".part"), RawBytes);
        await Downloader().DownloadAsync(RawBlock, cache, null, CancellationToken.None);
        Assert.Empty(host.Seen);
        Assert.Equal(RawBytes, File.ReadAllBytes(Cached(RawBlock)));
    }

    [Fact]
    public async Task Download_retries_a_503_then_succeeds()
    {
        // Seen is filled before Answer runs, so the first request sees a count of 1 and gets a 503
        // with a zero Retry-After, and the retry gets the block.
        host.Answer = c => host.Seen.Count == 1 ? Status(c, 503, ("Retry-After", "0")) : RawBytes;
        await Downloader().DownloadAsync(RawBlock, cache, null, CancellationToken.None);
        Assert.Equal(2, host.Seen.Count);
        Assert.Equal(RawBytes, File.ReadAllBytes(Cached(RawBlock)));
    }

    [Fact]
    public async Task Download_fails_at_once_on_a_404_or_a_mismatched_range_and_refuses_a_wrong_hash()
    {
        // Neither a 404 nor a range starting at 999 when 1000 was asked for is retried; each case
        // makes exactly one request.
        var permanent = new (byte[]? Part, Func<HttpListenerContext, byte[]> Answer)[]
        {
            (null, c => Status(c, 404)),
            (RawBytes[..1000], c => { Status(c, 206, ("Content-Range", "bytes 999-2999/3000")); return RawBytes[999..]; }),
        };
        foreach (var (part, answer) in permanent)
        {
            host.Seen.Clear();
            if (part is not null) File.WriteAllBytes(Cached(RawBlock, ".part"), part);
            host.Answer = answer;
            await Assert.ThrowsAsync<TransferException>(() => Downloader().DownloadAsync(RawBlock, cache, null, CancellationToken.None));
            Assert.Single(host.Seen);
        }
        // The partial file left by the range case is removed so that the hash case downloads from
        // the start.
        File.Delete(Cached(RawBlock, ".part"));
        host.Seen.Clear();
        byte[] wrong = [.. RawBytes];
        // Flipping one bit of the last byte keeps the length but breaks the hash; the engine
        // refuses it with CorruptBlock after a single request.
        wrong[^1] ^= 1;
        host.Answer = _ => wrong;
        var error = await Assert.ThrowsAsync<InstallerEngineException>(() => Downloader().DownloadAsync(RawBlock, cache, null, CancellationToken.None));
        Assert.Equal(ErrorCode.CorruptBlock, error.Code);
        Assert.Single(host.Seen);
    }

    static async Task<byte[]> Decode(BlockRef block, byte[] stored)
    {
        using var output = new MemoryStream();
        // Decoding copies straight from the stored bytes to an in-memory output, so only the
        // engine's own checks apply.
        await BlockDecoder.CopyVerifiedAsync(block, new MemoryStream(stored), output, CancellationToken.None);
        return output.ToArray();
    }

    [Fact]
    public async Task Decode_copies_raw_and_brotli_blocks_and_refuses_corrupt_or_overlong_input()
    {
        Assert.Equal(RawBytes, await Decode(RawBlock, RawBytes));
        Assert.Equal(Text, await Decode(BrBlock, BrStored));
        byte[] flippedRaw = [.. RawBytes], flippedBr = [.. BrStored];
        flippedRaw[100] ^= 1;
        flippedBr[BrStored.Length / 2] ^= 0x55;
        // The declared raw length and hash are one byte short, so the full decompressed text
        // overruns the block.
        var shorterRaw = BrBlock with { RawLength = Text.Length - 1, RawSha256 = Hash(Text[..^1]) };
        // Also refused: a flipped raw byte, a damaged Brotli stream, a stream cut short by two
        // bytes and a raw object with an extra trailing byte.
        var corrupt = new (BlockRef Block, byte[] Stored)[]
        {
            (RawBlock, flippedRaw),
            (BrBlock, flippedBr),
            (BrBlock, BrStored[..^2]),
            (RawBlock, [.. RawBytes, 0]),
            (shorterRaw, BrStored),
        };
        foreach (var (block, stored) in corrupt)
            Assert.Equal(ErrorCode.CorruptBlock, (await Assert.ThrowsAsync<InstallerEngineException>(() => Decode(block, stored))).Code);
    }

    static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text);

    [Fact]
    public void Ini_reads_sections_and_comments_and_refuses_bad_syntax()
    {
        // The byte order mark and the ';' and '#' comment lines are skipped, and section names are
        // trimmed. Keys become Section/Key, and values are trimmed but may contain '='.
        var values = MigrationPolicy.Ini(Utf8("\uFEFF; note\r\n[ROCred]\r\nDevMode = 0\r\n# note\n[ Main ]\nPath = a=b \nEmpty=\n"));
        Assert.Equal(new Dictionary<string, string> { ["ROCred/DevMode"] = "0", ["Main/Path"] = "a=b", ["Main/Empty"] = "" }, values);
        // Lookups ignore case.
        Assert.Equal("0", values["rocred/devmode"]);
        // Identical duplicates pass only with identicalDuplicates.
        Assert.Equal("1", MigrationPolicy.Ini(Utf8("[A]\nk=1\nk=1\n"), identicalDuplicates: true)["A/k"]);
        // Refused: a key before any section, an empty section name, keys differing only in case, a
        // NUL in a value, and a comment followed by a megabyte of NUL bytes.
        var bad = new[]
        {
            Utf8("k=v\n[A]\n"), Utf8("[]\n"), Utf8("[A]\nk=1\nK=1\n"), Utf8("[A]\nk=\0\n"), [.. Utf8("[A]\n;"), .. new byte[1 << 20]],
        };
        foreach (var bytes in bad) Assert.Throws<InvalidDataException>(() => MigrationPolicy.Ini(bytes));
        // Duplicates with different values are refused even with the flag.
        Assert.Throws<InvalidDataException>(() => MigrationPolicy.Ini(Utf8("[A]\nk=1\nk=2\n"), identicalDuplicates: true));
        // An invalid UTF-8 sequence raises the decoder's own exception rather than
        // InvalidDataException.
        Assert.Throws<DecoderFallbackException>(() => MigrationPolicy.Ini([(byte)'[', (byte)'A', (byte)']', 0xC3, 0x28]));
    }

    /// <summary>
    /// A launcher configuration in the accepted shape, used as input for Channel and TargetEpoch.
    /// </summary>
    const string Launcher = """
        [ROCred]
        ConfigID=tallalor.launcher
        DevMode=0
        PolicyNoCredentials=1
        [ROCred.Patchers.Main]
        WebSite=dl.play-tallalor.example
        WebProt=https
        WebPath=/patch/2026-10/
        WebList=patch_main.txt
        WebListVer=0
        InfFile=apatch.inf
        PakFile=adata.grf
        WebFlag=0
        InfPatchMin=
        [ROCred.Buttons.LAUNCH#1]
        ActionData="Age of Ymir.exe" 1rag1
        ActionHandler=
        """;

    [Fact]
    public void Channel_and_cursor_accept_only_the_reviewed_launcher_state()
    {
        // Channel returns the WebPath; with target true, only this configuration's path is
        // accepted.
        Assert.Equal("/patch/2026-10/", MigrationPolicy.Channel(Utf8(Launcher), target: true));
        var source = Launcher.Replace("/patch/2026-10/", "/patch/main/");
        // With target false a different path is accepted, one that target true refuses.
        Assert.Equal("/patch/main/", MigrationPolicy.Channel(Utf8(source), target: false));
        Assert.Throws<InvalidDataException>(() => MigrationPolicy.Channel(Utf8(source), target: true));
        // DevMode enabled, a missing InfPatchMin key, an extra patcher section or another path are
        // refused even with target false.
        foreach (var changed in new[] { Launcher.Replace("DevMode=0", "DevMode=1"), Launcher.Replace("InfPatchMin=\n", ""),
            Launcher + "\n[ROCred.Patchers.Beta]\nWebPath=/patch/2026-10/", Launcher.Replace("/patch/2026-10/", "/patch/other/") })
            Assert.Throws<InvalidDataException>(() => MigrationPolicy.Channel(Utf8(changed), target: false));
        // Cursor reads four bytes as a little-endian number, so [7, 0, 0, 0] gives 7. Three bytes,
        // or a set top bit in the last byte, are refused.
        Assert.Equal(7u, MigrationPolicy.Cursor([7, 0, 0, 0]));
        foreach (var cursor in new byte[][] { [7, 0, 0], [0, 0, 0, 0x80] })
            Assert.Throws<InvalidDataException>(() => MigrationPolicy.Cursor(cursor));
        // TargetEpoch accepts this configuration with cursor 7 and refuses cursor 6.
        MigrationPolicy.TargetEpoch(Utf8(Launcher), [7, 0, 0, 0]);
        Assert.Throws<InvalidDataException>(() => MigrationPolicy.TargetEpoch(Utf8(Launcher), [6, 0, 0, 0]));
    }

    [Fact]
    public void Extra_files_pass_only_when_personal()
    {
        // Accepted paths match regardless of case, as the upper-case .LOG extension shows.
        foreach (var path in new[] { "gepard.register", "SaveData/slot1", "screenshots/shot.jpg", "TallaLorExt/Logs/run.LOG" })
            MigrationPolicy.Extra(path);
        // Refused: a library under savedata, an ini among the logs, an unknown root file and a
        // savedata folder nested under system.
        foreach (var path in new[] { "savedata/hook.dll", "TallaLorExt/Logs/run.ini", "notes.txt", "system/savedata/x.bmp" })
            Assert.Throws<InvalidDataException>(() => MigrationPolicy.Extra(path));
    }

    [Fact]
    public void Preserved_settings_keep_only_reviewed_player_changes()
    {
        // The factory DATA.INI lists three archives in order under keys 0 to 2.
        var factory = Utf8("[Data]\n0=rdata.grf\n1=adata.grf\n2=data.grf\n");
        // Accepted: a name differing only in case, and an extra archive between adata.grf and
        // data.grf.
        foreach (var order in new[] { "0=RDATA.grf\n1=adata.grf\n2=data.grf", "0=rdata.grf\n1=adata.grf\n2=graymap.grf\n3=data.grf" })
            MigrationPolicy.Preserved("DATA.INI", Utf8("[Data]\n" + order), factory);
        // Refused: an extra archive before adata.grf, swapped archives, a gap in the keys, a
        // zero-padded key and a missing archive.
        foreach (var order in new[] { "0=rdata.grf\n1=graymap.grf\n2=adata.grf\n3=data.grf", "0=adata.grf\n1=rdata.grf\n2=data.grf",
            "0=rdata.grf\n1=adata.grf\n3=data.grf", "0=rdata.grf\n01=adata.grf\n2=data.grf", "0=rdata.grf\n1=adata.grf" })
            Assert.Throws<InvalidDataException>(() => MigrationPolicy.Preserved("DATA.INI", Utf8("[Data]\n" + order), factory));
        var window = Utf8("[Window]\nX=0\nY=0\n");
        // The window file accepts a lower-case key, a negative value and an identical duplicate.
        MigrationPolicy.Preserved("dinput.ini", Utf8("[Window]\nx=-20\nx=-20\n"), window);
        // An unknown key, a non-numeric value and 70000 are refused.
        foreach (var setting in new[] { "Z=1", "X=left", "X=70000" })
            Assert.Throws<InvalidDataException>(() => MigrationPolicy.Preserved("dinput.ini", Utf8("[Window]\n" + setting), window));
        // This file is refused whatever its content.
        Assert.Throws<InvalidDataException>(() => MigrationPolicy.Preserved("TallaLorExt/TallaLorExt.ini", window, window));
        // These two paths are accepted with empty content, while System/config.lua is refused.
        MigrationPolicy.Preserved("AI/USER_AI/H_Config.lua", [], []);
        MigrationPolicy.Preserved("savedata/slot1", [], []);
        Assert.Throws<InvalidDataException>(() => MigrationPolicy.Preserved("System/config.lua", [], []));
    }
}
