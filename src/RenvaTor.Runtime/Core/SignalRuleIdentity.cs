namespace RenvaTor.Runtime.Core;

using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// The semantic identity an operator rule is matched on, available
/// wherever a signal's MAST is in scope.
/// </summary>
/// <param name="MastId">
/// The signal's MAST; <c>null</c> for routes. Preserving it rather than
/// falling back to the signal node is what makes rule application
/// independent of marker relocation.
/// </param>
/// <param name="NodeId">The signal node whose state the rule drives.</param>
/// <param name="Calculated">
/// Whether the signal's logic is calculated rather than imported.
/// </param>
/// <param name="LiteralColours">
/// The aspect colours the identity names, in RuleJson's own colour terms:
/// all four fixed colours for an imported signal, otherwise those of them
/// the selected signalling system offers.
/// </param>
internal sealed record SignalRuleIdentity(
    Guid? MastId,
    Guid NodeId,
    bool Calculated,
    ImmutableArray<string> LiteralColours);

/// <summary>Cached rule identities for a layout revision.</summary>
internal static class SignalRuleIdentities
{
    /// <summary>The four aspect colours RuleJson names.</summary>
    internal static readonly ImmutableArray<string> Colours = ["Red", "Yellow", "Green", "White"];

    /// <summary>
    /// Keyed by object reference and held weakly, so each layout instance gets its own entry, which
    /// lives only as long as that instance. Under a race the factory may run more than once, with
    /// one result kept, so it must stay free of side effects.
    /// </summary>
    private static readonly ConditionalWeakTable<
        LayoutRuntimeDefinition,
        FrozenDictionary<Guid, SignalRuleIdentity>> Cache = [];

    /// <summary>Gets the per-signal rule identities for <paramref name="layout"/>.</summary>
    internal static FrozenDictionary<Guid, SignalRuleIdentity> For(LayoutRuntimeDefinition layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        return Cache.GetValue(layout, static layout =>
        {
            // Runs outside the try, so its exceptions still propagate to the caller.
            var identities = SignalIdentities.For(layout);
            IReadOnlyList<SignalTopologyBinding> signals;
            try
            {
                // An invalid MAST is the same configuration error every
                // consumer already reports; treat the layout as having no
                // bound signals.
                signals = SignalTopologyBindings.Build(
                    layout,
                    null,
                    CancellationToken.None).Signals;
            }
            catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException)
            {
                // The empty result is cached, so this layout instance keeps reporting no signals
                // rather than retrying the build.
                signals = [];
            }

            // Keyed by the binding's signal node; a duplicate SignalNodeId makes this throw rather
            // than pick one.
            return signals.ToFrozenDictionary(
                binding => binding.SignalNodeId,
                binding =>
                {
                    // A calculated signal offers only the colours its
                    // selected system has; an unresolved or unloadable
                    // selection offers none. An imported signal keeps the
                    // four fixed colours.
                    bool calculated = binding.SignalLogic != SignalLogicKind.Imported;
                    // Matches by aspect name or code, ignoring case, and keeps the order of
                    // Colours. For example, a system with aspects named "red" and coded "GREEN"
                    // yields ["Red", "Green"].
                    var colours = calculated
                        ? binding.SystemSelection.ResolvedCode is { } code &&
                          layout.SignalingSystems.Find(code) is { } system
                            ? Colours
                                .Where(colour => system.Aspects.Values.Any(
                                    aspect => aspect.Name.Equals(
                                                  colour,
                                                  StringComparison.OrdinalIgnoreCase) ||
                                              aspect.Code.Equals(
                                                  colour,
                                                  StringComparison.OrdinalIgnoreCase)))
                                .ToImmutableArray()
                            : ImmutableArray<string>.Empty
                        : Colours;
                    // The dictionary key stays the binding's node, while NodeId is whatever NodeOf
                    // maps it to.
                    return new SignalRuleIdentity(
                        binding.MastId,
                        identities.NodeOf(binding.SignalNodeId),
                        calculated,
                        colours);
                });
        });
    }

    /// <summary>
    /// Gets the RuleJson colour that names a coarse topology colour.
    /// </summary>
    internal static string? Colour(string coarse) =>
        coarse switch
        {
            "Stop" => "Red",
            "Approach" or "AdvanceApproach" or "ApproachLimited" or "ApproachMedium" => "Yellow",
            "Clear" or "LimitedClear" => "Green",
            "Restricting" => "White",
            _ => null,
        };
}
