using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The inputs-not-enumerable reasons an imported flagman signal surfaces.
/// Every value is a product wire string, never an internal diagnostic.
/// </summary>
internal static class InputsNotEnumerableReasons
{
    /// <summary>The mast's condition ANDs another fact.</summary>
    internal const string ConditionReadsOtherFacts = "occupancy_inputs_condition_reads_other_facts";

    /// <summary>The trigger reads another fact.</summary>
    internal const string TriggerReadsOtherFacts = "occupancy_inputs_flagman_trigger_reads_other_facts";

    /// <summary>A <see cref="FlagmanTriggerProblem"/>'s own reason.</summary>
    internal static string Trigger(FlagmanTriggerProblem problem) =>
        "occupancy_inputs_flagman_trigger_" + problem.ToString().ToLowerInvariant();

    /// <summary>The trigger's memory mode, or the absent memory itself.</summary>
    internal static string Memory(AutomationDefinitions.Memory? mode) =>
        "occupancy_inputs_flagman_memory_" + (mode?.ToString().ToLowerInvariant() ?? "undefined");
}
