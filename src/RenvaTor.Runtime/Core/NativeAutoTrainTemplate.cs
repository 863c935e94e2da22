using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;

namespace RenvaTor.Runtime.Core;

/// <summary>The resolution of the package's two timetable templates, memoised per Rule
///     catalog: each is found by its intrinsic <c>template</c> value across Schedules, and
///     AuthoredScheduleReader.TemplateRefusal runs once per catalog rather than on every
///     activation that asks.</summary>
internal static class NativeAutoTrainTemplate
{
    private sealed record Holder(AuthoredScheduleDefinition? AutoTrain, AuthoredScheduleDefinition? SpontaneousRun);

    internal const string AutoTrainNotRun = "autotrain_template_not_run";

    internal const string SpontaneousRunNotRun = "spontaneous_run_template_not_run";

    internal const string SpontaneousRunTrainRequired = "spontaneous_run_train_required";

    internal const string SpontaneousRunNoFreePath = "spontaneous_run_no_free_path";

    /// <summary>The definition carrying the autoTrain template, or null when none applies.</summary>
    internal static AuthoredScheduleDefinition? For(AuthoredScheduleCatalog schedules)
    {
        ArgumentNullException.ThrowIfNull(schedules);
        // The first call for a catalog computes both templates and writes any trace lines; later
        // calls reuse the held result until the catalog is collected.
        return Cache.GetValue(schedules, Compute).AutoTrain;
    }

    /// <summary>The definition carrying the spontaneousRun template, or null when the package
    ///     carries no applicable one.</summary>
    internal static AuthoredScheduleDefinition? SpontaneousFor(AuthoredScheduleCatalog schedules)
    {
        ArgumentNullException.ThrowIfNull(schedules);
        return Cache.GetValue(schedules, Compute).SpontaneousRun;
    }

    /// <summary>One resolution of both templates, keyed by a weak catalog cache and held
    ///     for the package.</summary>
    private static readonly ConditionalWeakTable<AuthoredScheduleCatalog, Holder> Cache = new();

    private static Holder Compute(AuthoredScheduleCatalog schedules)
    {
        // An absent or empty catalog resolves to no templates and writes no trace.
        if (!schedules.IsPresent || schedules.Schedules.IsDefaultOrEmpty) return new(null, null);
        // ToDictionary throws on duplicate operation list ids.
        var lists = schedules.OperationLists.ToDictionary(row => row.Id, StringComparer.Ordinal);
        return new(
            Resolve(schedules, lists, "autoTrain", AutoTrainNotRun,
                "a Run to"),
            Resolve(schedules, lists, "spontaneousRun", SpontaneousRunNotRun,
                "a Spontaneous Run"));
    }

    /// <summary>Each template's resolution: at most one Schedule carries it, and its lists
    ///     must pass AuthoredScheduleReader.TemplateRefusal; each fault writes its trace line,
    ///     and that arm runs untemplated.</summary>
    private static AuthoredScheduleDefinition? Resolve(
        AuthoredScheduleCatalog schedules, IReadOnlyDictionary<string, AuthoredScheduleOperationList> lists,
        string template, string reason, string run)
    {
        // Template names are matched by exact, case-sensitive string comparison.
        var templated = schedules.Schedules.Where(row => row.Template == template).ToArray();
        if (templated.Length == 0) return null;
        // More than one Schedule with the template is ambiguous, so none is used and the run goes
        // untemplated.
        if (templated.Length > 1) {
            RuntimeTrace.Write(
                $"{reason}: the package carries {templated.Length} {template} templates, and TrainController's " +
                $"dispatcher keeps one, so {run} runs under none of them");
            return null;
        }
        var refuse = AuthoredScheduleReader.TemplateRefusal(templated[0], lists);
        if (refuse is not null)
            RuntimeTrace.Write(
                $"{reason} template={templated[0].Id:D} reason={refuse}: {run} runs without the template's lists, " +
                $"as its lists or conditions cannot run");
        // A refused template yields null, so the caller runs that arm without it.
        return refuse == null ? templated[0] : null;
    }
}
