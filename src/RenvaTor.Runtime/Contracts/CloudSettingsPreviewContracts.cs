/*
 * Immutable records holding interface display preferences, an element type list, and layout
 * summaries with a device-presence flag.
 */
using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// HideVirtualSignals defaults to false when callers omit it.
/// </summary>
public sealed record CloudInterfacePreferences(
    bool Found,
    int InterfaceStyle,
    int PhosphorColor,
    bool CrtEffects,
    bool UppercaseMode,
    bool HideVirtualSignals = false);

public sealed record CloudElementTypeSnapshot(ImmutableArray<CloudElementType> ElementTypes);

public sealed record CloudLayoutSummary(Guid LayoutId, string Name, bool OnThisDevice);
