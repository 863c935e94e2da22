/*
 * Immutable record holding a path, a scope identifier and a ready-at time.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record NativeAutomationCooldownState(
  string Path,
  Guid ScopeId,
  DateTimeOffset ReadyAtUtc);
