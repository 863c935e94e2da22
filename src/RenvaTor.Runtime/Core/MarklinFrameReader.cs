using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The inbound half of the bus byte path: it cuts the receive stream into 13-byte frames that
/// <see cref="MarklinPackets"/> reads. Once a frame cannot be read, or the buffer would overflow, the reader is out of
/// step and drops everything it receives until <see cref="Reset"/>.
/// </summary>
internal sealed class MarklinFrameReader
{
	/// <summary>
	/// 4096 frames of 13 bytes each give the 53248 of MaximumBufferedBytes.
	/// </summary>
	internal const int MaximumBufferedFrames = 4096;

	/// <summary>
	/// The most unparsed bytes this reader holds; a chunk that would take it past this is dropped whole.
	/// </summary>
	internal const int MaximumBufferedBytes = 53248;

	/// <summary>The size of every frame this reader cuts.</summary>
	private const int FrameLength = 13;

	private readonly List<byte> partial = [];

	/// <summary>
	/// How many received bytes were dropped without being framed: a chunk arriving while this reader is out of step,
	/// a chunk that would overflow the buffer, or the buffered bytes behind a frame that could not be read.
	/// </summary>
	internal long Abandoned { get; private set; }

	/// <summary>
	/// Whether the stream being framed has lost its place; while it is set every received byte is dropped and counted
	/// by <see cref="Abandoned"/> until <see cref="Reset"/> is called.
	/// </summary>
	internal bool OutOfStep { get; private set; }

	/// <summary>
	/// Takes the next batch of frames the bytes complete, in order. A frame that cannot be read drops the whole
	/// buffer and puts the reader out of step; the frames completed before it are still returned.
	/// <see cref="Append"/>'s chunk may be empty.
	/// </summary>
	internal IReadOnlyList<MarklinFrame> Append(ReadOnlySpan<byte> bytes)
	{
		if (OutOfStep)
		{
			// checked makes an overflowing count throw rather than wrap.
			this.Abandoned = checked(this.Abandoned + bytes.Length);
			return Array.Empty<MarklinFrame>();
		}
		// More than the buffer may hold: the whole chunk is dropped.
		if (this.partial.Count + bytes.Length > MarklinFrameReader.MaximumBufferedBytes)
		{
			// Only this chunk is counted; the bytes already buffered stay until Reset.
			this.Abandoned = checked(this.Abandoned + bytes.Length);
			OutOfStep = true;
			return Array.Empty<MarklinFrame>();
		}
		foreach (byte b in bytes)
		{
			partial.Add(b);
		}
		List<MarklinFrame>? frames = null;
		// Fewer than 13 leftover bytes stay buffered for the next chunk.
		while (this.partial.Count >= FrameLength)
		{
			// The frame parses in place, then its bytes are removed.
			MarklinFrame? frame = MarklinPackets.Read(
				CollectionsMarshal.AsSpan(this.partial)[..FrameLength]);
			if (frame is null)
			{
				// The count covers the unreadable frame and every byte buffered behind it.
				this.Abandoned = checked(this.Abandoned + this.partial.Count);
				OutOfStep = true; // loses alignment.
				this.partial.Clear();
				return frames ?? [];
			}
			// The span points into the list's own array, so the list changes only after Read has
			// returned.
			partial.RemoveRange(0, FrameLength);
			(frames ??= []).Add(frame.Value);
		}
		return frames ?? [];
	}

	/// <summary>
	/// Forgets both the half-framed bytes and the out-of-step state, so a fresh stream is framed from its first byte.
	/// </summary>
	internal void Reset()
	{
		// Abandoned is not cleared, so it keeps counting across resets.
		this.partial.Clear();
		OutOfStep = false;
	}
}
