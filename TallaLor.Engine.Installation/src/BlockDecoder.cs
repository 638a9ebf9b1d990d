/*
 * Copies one stored block into a destination stream while checking it against its manifest entry,
 * either as raw bytes or by Brotli-decompressing it. Two SHA-256 hashes run side by side, one over
 * the stored bytes read and one over the bytes written out. The stored stream must end exactly at
 * StoredLength, and the lengths and both digests must match, or CorruptBlock is thrown. Bytes
 * reach the destination before the final check, so output counts as verified only once the method
 * returns.
 */
using System;
using System.Buffers;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using TallaLor.Engine.Core.Protocol;
namespace TallaLor.Engine.Installation;

public static class BlockDecoder
{
	public static async Task CopyVerifiedAsync(BlockRef block, Stream stored, Stream destination, CancellationToken ct)
	{
		ManifestValidator.ValidateBlock(block);
		using var objectHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256); using var rawHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
		// storedRead counts bytes taken from the stream, inputRead counts bytes the decoder
		// consumed, and rawRead counts bytes written out.
		var input = new byte[64 * 1024]; var output = new byte[input.Length]; long storedRead = 0, inputRead = 0, rawRead = 0;
		void Fail() => throw new InstallerEngineException(ErrorCode.CorruptBlock, block.ObjectSha256);
		// Every codec value other than "raw" takes the Brotli path in this method.
		if (block.Codec == "raw")
		{
			while (storedRead < block.StoredLength)
			{
				// Each read is capped at the bytes still owed, so nothing past the block is read.
				// A zero-byte read before StoredLength means the stream ended early.
				int count = await stored.ReadAsync(input.AsMemory(0, (int)Math.Min(input.Length, block.StoredLength - storedRead)), ct);
				if (count == 0) Fail();
				objectHash.AppendData(input, 0, count); rawHash.AppendData(input, 0, count);
				storedRead += count; rawRead += count; await destination.WriteAsync(input.AsMemory(0, count), ct);
			}
		}
		else
		{
			// input[start..start+length] holds stored bytes that the decoder has not yet consumed.
			using var brotli = new BrotliDecoder(); int start = 0, length = 0; bool needInput = true;
			while (true)
			{
				ct.ThrowIfCancellationRequested();
				if (needInput)
				{
					// Needing input when the stored length is used up, or when the buffer is
					// already full of unconsumed bytes, means the data is truncated or malformed.
					if (storedRead >= block.StoredLength || length == input.Length) Fail();
					// Leftover bytes move to the front so the next read appends after them. For
					// example, start 60000 and length 5536 become 0..5535, which leaves room to
					// read 60000 more.
					if (length > 0) Buffer.BlockCopy(input, start, input, 0, length); start = 0;
					int count = await stored.ReadAsync(input.AsMemory(length, (int)Math.Min(input.Length - length, block.StoredLength - storedRead)), ct);
					if (count == 0) Fail();
					objectHash.AppendData(input, length, count); length += count; storedRead += count;
				}
				long remaining = block.RawLength - rawRead;
				// Output room is capped at the raw bytes still owed but is at least 1. After
				// RawLength is reached, the decoder can still report Done, and any surplus output
				// is caught by the produced > remaining check.
				int outputCount = (int)Math.Min(output.Length, Math.Max(remaining, 1));
				var status = brotli.Decompress(input.AsSpan(start, length), output.AsSpan(0, outputCount), out int consumed, out int produced);
				start += consumed; length -= consumed; inputRead += consumed; if (produced > remaining) Fail();
				if (produced > 0) { rawHash.AppendData(output, 0, produced); rawRead += produced; await destination.WriteAsync(output.AsMemory(0, produced), ct); }
				// Done must coincide with consuming exactly StoredLength and producing exactly
				// RawLength.
				if (status == OperationStatus.Done) { if (inputRead != block.StoredLength || rawRead != block.RawLength) Fail(); break; }
				// DestinationTooSmall with no progress at all would spin forever, so it is treated
				// as corrupt.
				if (status == OperationStatus.InvalidData || (consumed == 0 && produced == 0 && status == OperationStatus.DestinationTooSmall)) Fail();
				// Only NeedMoreData triggers a read. On DestinationTooSmall the loop drains more
				// output from the input already buffered.
				needInput = status == OperationStatus.NeedMoreData;
			}
		}
		// The one-byte read proves the stored stream holds nothing after the block. Digests are
		// compared as lowercase hex.
		if (await stored.ReadAsync(input.AsMemory(0, 1), ct) != 0 || storedRead != block.StoredLength || rawRead != block.RawLength || Convert.ToHexString(objectHash.GetHashAndReset()).ToLowerInvariant() != block.ObjectSha256 || Convert.ToHexString(rawHash.GetHashAndReset()).ToLowerInvariant() != block.RawSha256) Fail();
	}
	internal static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
}
