/*
 * Enum that tags a sidecar call as either an idempotent read or a committing call.
 */
namespace NorraTia.App.Services;

public enum SidecarCallKind {
    IdempotentRead,
    Committing
}
