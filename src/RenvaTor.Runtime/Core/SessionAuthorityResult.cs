/*
 * Carries a mutation's accept flag, reason and snapshot, plus a hardware write drain that defaults
 * to an already completed task.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using NorraTia.RenvaTor;
using NorraTia.RenvaTor.Contracts;
namespace RenvaTor.Runtime.Core;
internal sealed record SessionAuthorityResult(
 bool Accepted, string Reason, SessionAuthoritySnapshot Snapshot)
{
 internal HardwareWriteDrain WriteDrain { get; init; } =
 new(0, Task.CompletedTask);
}
