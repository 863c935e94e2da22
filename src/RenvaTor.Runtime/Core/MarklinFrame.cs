using System.Buffers;
using System.Threading.Channels;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// One bus frame as <see cref="MarklinPackets"/> reads it: its priority, command, response flag, hash, data length
/// and data bytes.
/// </summary>
internal readonly record struct MarklinFrame(int Priority, int Command, bool Response, int Hash,
	int Length, byte[] Data)
{
	/// <summary>One data byte, or <c>0</c> when <paramref name="index"/> is out of the frame's range.</summary>
	internal byte At(int index)
		=> (uint)index >= this.Data.Length ? (byte)0 : this.Data[index];

	/// <summary>The first four data bytes as one big-endian unsigned number.</summary>
	internal uint Uid
		=> ((uint)this.At(0) << 24) | ((uint)this.At(1) << 16) | ((uint)this.At(2) << 8) | this.At(3);

	/// <summary>
	/// The subcommand byte (data byte 4), or <c>-1</c> when the frame's length is too short to carry one.
	/// </summary>
	internal int SubCommand
		=> this.Length >= 5 ? this.At(4) : -1;

	/// <summary>Two data bytes from <paramref name="index"/> on as one big-endian 16-bit value.</summary>
	internal int Word(int index)
		=> (this.At(index) << 8) | this.At(index + 1);
}
