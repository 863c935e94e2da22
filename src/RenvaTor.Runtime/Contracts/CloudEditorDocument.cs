/*
 * Immutable record holding a layout identifier and its array of panels.
 */
using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

public sealed record CloudEditorDocument(
    Guid LayoutId,
    ImmutableArray<CloudEditorPanel> Panels);
