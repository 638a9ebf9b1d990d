/*
 * Rebuilds one file from its cached blocks in manifest order into a staging stream, hashing
 * everything written, and commits it only when the total length and SHA-256 match the entry.
 */
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using TallaLor.Engine.Core.Protocol;
using TallaLor.Engine.Windows;
namespace TallaLor.Engine.Installation;

public sealed class FileAssembler
{
	public async Task AssembleAsync(FileEntry file, string cache, IDestinationWriter destination, CancellationToken ct)
	{
		using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
		long written;
		using (Stream staging = destination.CreateStaging(file.Path))
		using (var output = new HashingWriteStream(staging, hash))
		using (var owned = new OwnedDirectory(cache))
		{
			// Each block is decoded and checked on its own before its bytes follow the previous
			// block's bytes.
			foreach (BlockRef block in file.Blocks)
				using (Stream stored = owned.Open(block.ObjectSha256 + ".bin", FileMode.Open, FileAccess.Read))
					await BlockDecoder.CopyVerifiedAsync(block, stored, output, ct);
			await output.FlushAsync(ct);
			// For a FileStream the data is flushed to disk before any commit.
			if (staging is FileStream stream) stream.Flush(flushToDisk: true);
			written = output.WrittenBytes;
		}
		// The check runs after the staging stream is disposed, so a mismatch throws before
		// CommitStaging is reached.
		if (written != file.Length || Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant() != file.Sha256)
			throw new InstallerEngineException(ErrorCode.CorruptBlock, file.Path);
		// A cancellation that arrives after verification still prevents the commit.
		ct.ThrowIfCancellationRequested(); destination.CommitStaging(file.Path);
	}
}
