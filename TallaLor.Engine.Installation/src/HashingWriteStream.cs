/*
 * Wraps an output stream so that each write goes to the inner stream, then adds the same bytes to
 * a caller-supplied IncrementalHash and a running byte count. It is write-only and cannot seek.
 * Length and Position report the bytes written, and disposing it also disposes the inner stream.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
namespace TallaLor.Engine.Installation;

public sealed class HashingWriteStream : Stream
{
	private readonly Stream inner;
	private readonly IncrementalHash hash;
	public HashingWriteStream(Stream inner, IncrementalHash hash) { this.inner = inner; this.hash = hash; }
	/// <summary>
	/// The checked addition throws rather than wrapping if the count overflows.
	/// </summary>
	public long WrittenBytes { get; private set; }
	public override bool CanRead => false;
	public override bool CanSeek => false;
	public override bool CanWrite => inner.CanWrite;
	public override long Length => WrittenBytes;
	public override long Position { get => WrittenBytes; set => throw new NotSupportedException(); }
	public override void Flush() => inner.Flush();
	public override Task FlushAsync(CancellationToken ct) => inner.FlushAsync(ct);

	/// <summary>
	/// Array writes route through the span overload, so each byte is hashed and counted once.
	/// </summary>
	public override void Write(byte[] buffer, int offset, int count)
		=> Write(buffer.AsSpan(offset, count));

	public override void Write(ReadOnlySpan<byte> buffer)
	{
		inner.Write(buffer);
		// The hash and count update only after the inner write returns, so a throwing write leaves
		// both unchanged.
		hash.AppendData(buffer);
		checked { WrittenBytes += buffer.Length; }
	}

	public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
	{
		await inner.WriteAsync(buffer, ct);
		hash.AppendData(buffer.Span);
		checked { WrittenBytes += buffer.Length; }
	}

	/// <summary>
	/// Routes to the memory overload, keeping async hashing in one place.
	/// </summary>
	public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct)
		=> WriteAsync(buffer.AsMemory(offset, count), ct).AsTask();

	public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
	public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
	public override void SetLength(long length) => throw new NotSupportedException();
	/// <summary>
	/// Only the inner stream is disposed here. The hash stays with its owner.
	/// </summary>
	protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
}
