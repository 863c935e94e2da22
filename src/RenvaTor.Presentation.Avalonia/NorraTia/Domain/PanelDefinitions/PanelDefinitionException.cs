using System;

namespace NorraTia.Domain.PanelDefinitions;

/// <summary>
/// Thrown when a panel definition fails the codec's shape checks. Declining
/// is the spec's defined behaviour on a malformed file: the panel falls back
/// to its built-in default and the reason surfaces as a one-line warning.
/// </summary>
public sealed class PanelDefinitionException : Exception
{
    /// <summary>
    /// The message is the reason shown as the one-line warning, so keep it single-line.
    /// </summary>
    public PanelDefinitionException(string message) : base(message)
    {
    }
}
