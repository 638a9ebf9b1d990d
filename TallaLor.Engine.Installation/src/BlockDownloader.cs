/*
 * Fetches one block from a fixed origin into a cache directory and returns the cache file name
 * once the file's length and SHA-256 match the block. Each pass checks the cache, takes the resume
 * offset from the .part file, and sends a GET, ranged if resuming. It sorts the status into
 * permanent, retryable or usable, streams the body into .part under a per-read idle timeout, then
 * renames and re-verifies. Permanent failures stop at once. Other failures get up to five attempts
 * with server-given or exponential waits, then surface as TransferException.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using TallaLor.Engine.Core.Protocol;
using TallaLor.Engine.Windows;
namespace TallaLor.Engine.Installation;

public sealed class BlockDownloader
{
	private readonly HttpClient client;
	/// <summary>
	/// A null value means reads have no idle limit.
	/// </summary>
	private readonly TimeSpan? inactivity;
	private readonly Uri origin;
	public BlockDownloader(HttpClient client, Uri baseUri, bool allowLoopbackHttp = false, TimeSpan? inactivityTimeout = null)
	{
		this.client = client;
		inactivity = inactivityTimeout;
		origin = HttpTransport.Origin(baseUri, allowLoopbackHttp);
	}
	public async Task<string> DownloadAsync(BlockRef block, string cacheDirectory, IProgress<TransferProgress>? progress, CancellationToken ct)
	{
		ManifestValidator.ValidateBlock(block);
		// The cache file is named by the stored digest, so a complete, matching file can be reused
		// without downloading. Bytes arrive in a .part file that becomes the .bin once complete.
		using var cache = new OwnedDirectory(cacheDirectory); string name = block.ObjectSha256 + ".bin", part = block.ObjectSha256 + ".part";
		if (await Matches(cache, name, block, ct)) return name;
		// A path starting with "/" resolves against the origin's scheme, host and port and
		// replaces any path of the base URI.
		Uri uri = new Uri(origin, block.ObjectPath.StartsWith("/") ? block.ObjectPath : throw new InstallerEngineException(ErrorCode.ProtocolViolation));
		int attempt = 0; Exception? failure = null;
		while (true)
		{
			// Rechecked on each pass because an earlier pass may have left a complete file.
			if (await Matches(cache, name, block, ct)) return name;
			long offset;
			// A missing .part file means downloading from byte zero.
			try { offset = cache.Length(part); } catch (FileNotFoundException) { offset = 0L; }
			// A partial file that already holds every byte, left by a run stopped before its
			// rename, needs no request; the check above then judges it as the cached block.
			if (offset >= block.StoredLength) { cache.Move(part, name); continue; }
			using var request = new HttpRequestMessage(HttpMethod.Get, uri);
			// The requested range runs from the resume offset to the last byte. For example,
			// StoredLength 1000 with offset 400 gives bytes=400-999.
			if (offset > 0) request.Headers.Range = new RangeHeaderValue(offset, block.StoredLength - 1);
			TimeSpan wait = TimeSpan.Zero;
			try
			{
				// ResponseHeadersRead lets the body stream to disk instead of being buffered in
				// memory.
				using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
				HttpTransport.CheckResponse(response, uri);
				// Redirects and 404 are final, since retrying returns the same answer.
				if (response.StatusCode == HttpStatusCode.Found || response.StatusCode == HttpStatusCode.MovedPermanently || response.StatusCode == HttpStatusCode.TemporaryRedirect || response.StatusCode == HttpStatusCode.PermanentRedirect || response.StatusCode == HttpStatusCode.NotFound) throw new PermanentTransferException();
				bool throttled = response.StatusCode == HttpStatusCode.TooManyRequests; bool retryable = throttled || response.StatusCode >= HttpStatusCode.InternalServerError;
				// Any other 4xx except 429 is final. 429 and 5xx are retried after RetryWait.
				if (response.StatusCode == HttpStatusCode.Moved || (response.StatusCode >= HttpStatusCode.BadRequest && !retryable)) throw new PermanentTransferException();
				if (retryable) throw new TransferRetryException(RetryWait(response, attempt));
				// 200 is accepted only on a fresh download. 206 is accepted only on a resume whose
				// Content-Range matches exactly the requested tail.
				bool valid = response.StatusCode == HttpStatusCode.OK ? offset == 0 : response.StatusCode == HttpStatusCode.PartialContent && offset > 0 && ValidRange(response, offset, block.StoredLength);
				if (!valid || offset > block.StoredLength || (offset == block.StoredLength && (response.Content.Headers.ContentLength ?? 0) != 0)) throw new PermanentTransferException();
				using var body = await response.Content.ReadAsStreamAsync();
				// Before each read the linked source is armed with the idle timeout, and it is
				// disarmed after the write. A stall then cancels the token without cancelling ct,
				// and the filtered catch retries it.
				TimeSpan idle = inactivity ?? Timeout.InfiniteTimeSpan; using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct); CancellationToken token = timeout.Token; var bytes = new byte[64 * 1024];
				// Create truncates a fresh start, and Append continues after the offset bytes
				// already on disk.
				using (var writer = cache.Open(part, offset == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
					for (long total = offset; total < block.StoredLength;)
					{
						timeout.CancelAfter(idle);
						// Reads are capped at the bytes still owed, so body bytes past
						// StoredLength are never written.
						int n = await body.ReadAsync(bytes.AsMemory(0, (int)Math.Min(bytes.Length, block.StoredLength - total)), token);
						// An early end of body is retried, and the .part file keeps the bytes
						// written so far, so the next pass resumes from there.
						if (n == 0) throw new EndOfStreamException();
						await writer.WriteAsync(bytes.AsMemory(0, n), token); timeout.CancelAfter(Timeout.InfiniteTimeSpan); total += n; progress?.Report(new TransferProgress("download", total, block.StoredLength));
					}
				cache.Move(part, name);
				// A complete file with the wrong digest is raised as CorruptBlock, which the catch
				// rethrows without retrying.
				if (!await Matches(cache, name, block, ct)) throw new InstallerEngineException(ErrorCode.CorruptBlock, block.ObjectSha256);
				return name;
			}
			catch (PermanentTransferException) { failure = new InvalidDataException("The manifest, origin, or digest-addressed block response is permanently invalid."); break; }
			catch (TransferRetryException ex) { wait = ex.Wait; }
			catch (InstallerEngineException) { throw; } catch (EndOfStreamException ex) { failure = ex; }
			catch (HttpRequestException ex) { failure = ex; }
			catch (IOException ex) { failure = ex; }
			catch (OperationCanceledException ex) when (!ct.IsCancellationRequested) { failure = ex; }
			// Attempts 0 through 4 allow five requests. The rename-only continue does not count as
			// an attempt.
			if (attempt >= 4) break;
			// Without a server wait the delays are 1, 2, 4 and 8 seconds. A Retry-After that
			// clamps to zero also falls back to this backoff.
			await Task.Delay(wait == TimeSpan.Zero ? TimeSpan.FromSeconds(1L << attempt) : wait, ct); attempt++;
		}
		throw new TransferException(block.ObjectSha256, failure ?? new InvalidOperationException());
	}
	/// <summary>
	/// Signals a response that no retry can fix, ending the loop at once.
	/// </summary>
	private sealed class PermanentTransferException : Exception { }
	/// <summary>
	/// Requires "bytes offset-(length-1)/length". For example, offset 400 and length 1000 need
	/// bytes 400-999/1000.
	/// </summary>
	private static bool ValidRange(HttpResponseMessage r, long offset, long length) { ContentRangeHeaderValue? c = r.Content.Headers.ContentRange; return c != null && c.Unit == "bytes" && c.From == offset && c.To == length - 1 && c.Length == length; }
	private static async Task<bool> Matches(OwnedDirectory cache, string name, BlockRef block, CancellationToken ct)
	{
		// The length test comes first, so a wrong-size file is rejected without being hashed.
		if (!cache.Exists(name)) return false;
		using Stream input = cache.Open(name, FileMode.Open, FileAccess.Read);
		return input.Length == block.StoredLength && Convert.ToHexString(await SHA256.HashDataAsync(input, ct)).ToLowerInvariant() == block.ObjectSha256;
	}
	private static TimeSpan RetryWait(HttpResponseMessage response, int attempt)
	{
		System.Net.Http.Headers.RetryConditionHeaderValue? retryAfter = response.Headers.RetryAfter;
		// Delta is used first, then the date minus now, then attempt+1 seconds. The result is
		// clamped to 0..30 seconds, so Retry-After: 120 waits 30 seconds and a past date waits
		// zero.
		TimeSpan wait = retryAfter?.Delta ?? (retryAfter?.Date is DateTimeOffset date ? date - DateTimeOffset.UtcNow : TimeSpan.FromSeconds(attempt + 1));
		return TimeSpan.FromSeconds(Math.Clamp(wait.TotalSeconds, 0, 30));
	}
}
