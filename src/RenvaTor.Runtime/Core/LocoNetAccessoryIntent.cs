/*
 * Base record for admitted accessory intents, carrying admission time and refusal.
 */
namespace RenvaTor.Runtime.Core;

internal abstract record LocoNetAccessoryIntent
{
    internal long AdmittedAt { get; init; }

    internal abstract void Refuse(string reason, bool effectUncertain = false);
}
