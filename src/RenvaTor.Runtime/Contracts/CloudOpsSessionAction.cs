/*
 * Carries an action's layout, a pending authority-fence flag and an optional error.
 */
using System;

namespace RenvaTor.Runtime.Contracts;

public sealed record CloudOpsSessionAction(
    Guid LayoutId,
    bool AuthorityFencePending,
    string? Error);
