/*
 * Immutable record naming a switch actor and its MayDirect flag, with optional dispatcher lease
 * and automation fields settable only at initialization.
 */
using System;

namespace RenvaTor.Runtime.Core;

internal sealed record ManualSwitchActor(string SubjectId, string DisplayName, bool MayDirect)
{
    internal const string AutomationSourceKind = "Automation";

    internal DispatcherAssignmentLease Dispatcher { get; init; }
    internal Guid? AutomationRuleId { get; init; }
    internal string AutomationClaimKey { get; init; }
    internal string SourceKind { get; init; }
}
