/*
 * Checks restored turnout placements against the turnouts a layout defines and returns them
 * frozen, throwing InvalidDataException on any mismatch. The set must hold as many entries as the
 * layout expects. Each entry must be keyed by a valid expected identity whose placement repeats
 * that Id and holds Unknown, Normal or Reverse.
 */
using NorraTia.Domain.Enums.RenvaTor;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RenvaTor.Runtime.Core
{
    internal static class TurnoutRestoration
    {
        internal static IReadOnlyDictionary<TurnoutIdentity, RestoredTurnoutPlacement>
            Validate(
                LayoutRuntimeDefinition layout,
                IReadOnlyDictionary<TurnoutIdentity, RestoredTurnoutPlacement>? placements)
        {
            if (layout is null || layout.LayoutId == System.Guid.Empty
                || placements is null)
            {
                throw new InvalidDataException(
                    "turnout_restore_input_invalid");
            }

            var expected = RuntimeTurnoutDefinitions.Build(layout);
            // Taking one more than expected is enough to tell an oversized set from an exact one
            // without enumerating all of it.
            var supplied = placements.Take(expected.Count + 1).ToArray();
            if (supplied.Length != expected.Count)
            {
                throw new InvalidDataException(
                    "turnout_restore_set_mismatch");
            }

            var accepted = new Dictionary<
                TurnoutIdentity,
                RestoredTurnoutPlacement>(supplied.Length);
            foreach (var (identity, placement) in supplied)
            {
                // TryAdd rejects a repeated identity, so with the count check every expected
                // turnout appears exactly once.
                if (!identity.IsValid
                    || !expected.ContainsKey(identity)
                    || placement is null
                    || placement.Id != identity
                    || placement.Position is not (
                        TurnoutPosition.Unknown
                        or TurnoutPosition.Normal
                        or TurnoutPosition.Reverse)
                    || !accepted.TryAdd(identity, placement))
                {
                    throw new InvalidDataException(
                        "turnout_restore_input_invalid");
                }
            }

            return accepted.ToFrozenDictionary();
        }
    }
}
